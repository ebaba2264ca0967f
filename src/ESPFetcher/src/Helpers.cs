/*
 * Declares shared contracts: comparison kinds, combinable block flags, job states, and interfaces
 * for display names, quick-action hosts and resolving parts, entries, streams, microcontrollers
 * and labels against a search context.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using MeldeTia.Tools;
using ZalmeZa.Editor.Interfaces;

public enum ComparisonKind
{
	Less,
	Greater,
	Equal,
	Old2New,
	New2Old
}

public interface IDisplayNameProvider
{
	string GetDisplayName(TextRange2 range, bool extended = true);
}

/// <summary>
/// Values are distinct powers of two so they combine bitwise; None is the empty set.
/// </summary>
[Flags]
public enum BlockFlags
{
	None = 0,
	Sticky = 1,
	Pinned = 2,
	Hidden = 4
}

public enum JobState
{
	Pending,
	Running,
	Done,
	Failed
}

public interface IQuickActionHost
{
	EditorBase QuickActions { get; }

	IBackgroundRunner CreateMessageExtractionJob();

	void OnLinkClicked();
}

public interface IPartResolver : IDiagnosticSource
{
	ChannelState ResolveEntry(NamePair names, ISearchContext context);

	RegistryEntry[] Entries { get; }

	Binding2 OpenStream(ISearchContext context, ItemReference item);

	BSPEngine.MCU[] GetMicrocontrollers(ISearchContext context);

	string[] GetLabels(ISearchContext context, ItemReference item);
}
