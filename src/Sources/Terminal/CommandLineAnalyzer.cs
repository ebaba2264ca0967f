/*
 * Event arguments for terminal context notifications come in two nested forms: one carries a
 * project-level smart terminal context, set once and exposed read-only, and one carries nothing.
 */
using System;
using System.Windows;
using GardaTec.PlatformManagement;
using GardaTec.Terminal;
using GardaTec.Tools;
using GardaTec.Tools.SyntaxHighlighting;
using GardaTec.VisualStudioIntegration;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Terminal;

public class TerminalContextEventArgs : System.EventArgs
{
    public TerminalContextEventArgs()
    {
    }
    public class ContextEventArgs : TerminalContextEventArgs
    {
        private readonly ProjectLevelSmartTerminalContext _Context;
        /// <summary>
        /// The context is stored as given with no null check, so Context returns null if null was
        /// passed.
        /// </summary>
        public ContextEventArgs(ProjectLevelSmartTerminalContext context)
        {
            _Context = context;
        }
        public ProjectLevelSmartTerminalContext Context => _Context;
    }
    public class PlainEventArgs : TerminalContextEventArgs
    {
        public PlainEventArgs()
        {
        }
    }
}
