using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dravidor.ObjectSystem;
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

// CommandExtensions (a tool window's node: its status reporter, document types and router), TypedCommandBase and
// ScopedTreeBuilder.
public class LeftoverTests
{
	// Every contract object the node hands out: answers the getters from Values and records the other calls.
	public class Fake : DispatchProxy
	{
		public Dictionary<string, object> Values = new Dictionary<string, object>();
		public List<(string Name, object[] Args)> Calls = new List<(string, object[])>();

		protected override object Invoke(MethodInfo method, object[] args)
		{
			// Every call is recorded before it is answered, so tests can check calls whose results
			// nobody reads.
			Calls.Add((method.Name, args));
			if (Values.TryGetValue(method.Name, out var value))
				return value is Func<object[], object> f ? f(args) : value;
			// void is excluded because Activator can't create it. Other value types get their
			// default, and reference types get null.
			return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
		}
	}

	static T Make<T>(out Fake fake)
	{
		var proxy = DispatchProxy.Create<T, Fake>();
		// DispatchProxy.Create returns an instance of the Fake-derived proxy type, so the cast
		// through object reaches its Values and Calls.
		fake = (Fake)(object)proxy;
		return proxy;
	}

	static DocumentHost Host(out IDocumentRegistry node, out Fake nodeFake, out Fake reporter, out Fake router)
	{
		var types = Make<IDocumentTypeRegistry>(out var typesFake);
		// Only paths ending in ".c" have a document type, which gives a router; any other path
		// gets null.
		typesFake.Values["FindForPath"] = (Func<object[], object>)(a => ((string)a[0]).EndsWith(".c") ? Make<ICommandRouter>(out _) : null);
		var layout = Make<ICommandRouter>(out router);
		// Property getters reach Invoke under their accessor names, such as "get_DocumentTypes".
		router.Values["get_DocumentTypes"] = types;
		var data = Make<IComponentHost>(out var dataFake);
		dataFake.Values["get_StatusReporter"] = Make<IStatusReporter>(out reporter);
		node = Make<IDocumentRegistry>(out nodeFake);
		nodeFake.Values["get_Data"] = data;
		nodeFake.Values["get_Layout"] = layout;
		var host = Make<DocumentHost>(out var hostFake);
		hostFake.Values["get_SystematicNode"] = node;
		return host;
	}

	[Fact]
	public void CommandExtensionsReachTheNodesReporterAndRouter()
	{
		var host = Host(out var node, out var nodeFake, out var reporter, out var router);
		var error = new Exception("boom");
		host.ReportException(error, "failed to open x");
		// The node's reporter receives the node as the source, the text, the exception and
		// Availability.None.
		Assert.Equal(new object[] { node, "failed to open x", error, Availability.None }, reporter.Calls.Single(c => c.Name == "ReportException").Args);

		using (host.TimeOperation(Stage2.Some, "parse"))
			Assert.DoesNotContain(reporter.Calls, c => c.Name == "ReportStatus");
		var status = reporter.Calls.Single(c => c.Name == "ReportStatus").Args;
		Assert.Equal(Stage2.Some, status[1]);
		Assert.Matches(@"^parse - \d+ms$", (string)status[2]);

		// A file opens with the router its document type gives; an unknown one with none.
		node.OpenDocumentForPath("/src/main.c");
		node.OpenDocumentForPath("/src/readme");
		var opens = nodeFake.Calls.Where(c => c.Name == "OpenDocument").ToArray();
		Assert.Equal("/src/main.c", opens[0].Args[0]);
		Assert.NotNull(opens[0].Args[1]);
		// A path without a document type opens with a null router.
		Assert.Null(opens[1].Args[1]);

		// A host without a node reports nowhere and gets no sender.
		var lone = Make<DocumentHost>(out _);
		// A host without a node must not throw when it reports.
		lone.ReportException(error, "x");
		Assert.Null(lone.GetMessageSender());
	}

	class Target : ISystematicCommandTarget { }

	class Sender : CommandMessageSender
	{
		public Sender(ISystematicCommandTarget target) : base(new CommandContext(null, target)) { }
		public override void Send(INode2 target, string message, object[] args) { }
	}

	class TargetCommand : TypedCommandBase<Target>
	{
		public static Target Get(IMessageSender sender) => GetTarget(sender);
	}

	[Fact]
	public void TypedCommandsTakeTheTargetOfTheirSender()
	{
		var target = new Target();
		Assert.Same(target, TargetCommand.Get(new Sender(target)));
		// Both a null target and a sender that isn't a CommandMessageSender throw
		// InvalidOperationException.
		Assert.Throws<InvalidOperationException>(() => TargetCommand.Get(new Sender(null)));
		Assert.Throws<InvalidOperationException>(() => TargetCommand.Get(Make<IMessageSender>(out _)));
	}

	const string MainC = "#include <stdio.h>\n\n// counts\nint counter;\n\n// one tick\nvoid tick(void)\n{\n    counter++;\n}\n\nint main(void)\n{\n    tick();\n    return 0;\n}\n";

	[Fact]
	public void ScopedTreeQuotesTheScopeInFullAndTheRestBriefly()
	{
		var model = new CCodeModel();
		var lines = MainC.Split('\n');
		var outline = OutlineDocument.Create(model.Resolve(new SourceDocument(MainC, 4), null));
		var request = new MergeRequest(outline, new ScanRequest(new DocumentPath("/src/main.c"), null, model, "main.c", lines, true, 0));
		var tick = outline.root.Nodes.Single(n => n.ToString().Contains("tick"));
		var mode = new ReferencedNodeQuotingMode.Full { Parameters = { IncludeImportStatements = true } };

		var result = ScopedTreeBuilder.BuildScopedTree(request, 1, new CodeMergingStrategy(), new PersistentScope(default, 1, tick.GetPath(), mode));
		Assert.Equal("main.c", result.Name);
		// The scope tick is quoted whole, together with the comment above it. The other nodes keep
		// one line: "int counter;" loses its comment, and main keeps only its signature.
		Assert.Equal(new[] { "#include <stdio.h>", "int counter;", "// one tick", "void tick(void)", "{", "    counter++;", "}", "int main(void)" }, result.Tags);
		// The scope node is Critical and every other node is Normal.
		Assert.Equal(Priority2.Critical, result.Info.Rules.Single(r => r.Node == tick).Kind);
		Assert.All(result.Info.Rules.Where(r => r.Node != tick), r => Assert.Equal(Priority2.Normal, r.Kind));

		// Without the import statements only the scope is kept.
		result = ScopedTreeBuilder.BuildScopedTree(request, 0, new CodeMergingStrategy(), new PersistentScope(default, 1, tick.GetPath(), new ReferencedNodeQuotingMode.Full()));
		Assert.Equal(new[] { "void tick(void)", "{", "    counter++;", "}" }, result.Tags);
	}
}
