/*
 * Fill builds the window's content once, and shares one workspace, document manager and annotation
 * model among three tool windows, the outline and ESP-IDF tabs and the two fields. Workspace
 * navigation requests reach OpenEditor, which adds an editor tab tagged with its path. Selecting
 * that tab makes the path the active document, which the find field then searches. Closing the
 * window disposes the tool windows and the symbol cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.WPF.Controls.Status;
using GardaTec.Search;
using GardaTec.SemanticOutline;
using GardaTec.Terminal;
using VendorSDKManager;
using VendorSDKManager.ESPIDF;
using VendorSDKManager.GUI.ESPIDF;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

// The main window's content: the program's tool windows in tabs, over the program's own host services, and the
// files they navigate to, each in an editor tab. Above the tabs, a find field (in the active editor tab's file, into
// the search results) and a go-to-symbol field (in the terminal's current folder, into the symbol results); below
// them, the status line.
static class MainWindow
{
	public static void Fill(Window window, AppHost host)
	{
		var workspace = ProgramWorkspace.CreateDefault(host.AppName);
		var status = new MeldeTia.OperationStatusReporter();
		// Status and errors of document components go to the status line's reporter and to
		// host.Report.
		var documents = new ProgramDocumentManager(workspace, data: new ProgramComponentHost(status, host.Report));
		var annotations = new ProgramAnnotationModel();
		var tabs = new TabControl();

		var outline = new SemanticOutlinePresenter();
		// Each navigation request adds a new editor tab through OpenEditor.
		workspace.NavigationRequested += (s, e) => OpenEditor(tabs, e.Path, e.Position, outline, workspace);

		var terminal = new SmartTerminalToolWindow.ModelImpl(workspace, documents, host);
		var search = new SearchResultsToolWindow.ModelImpl(workspace, documents);
		var symbols = new SymbolResultsToolWindow.ModelImpl(workspace, documents, annotations);
		// The symbol results window receives whatever operation the annotation model reports
		// through DocumentChanged.
		annotations.DocumentChanged += (model, operation) => symbols.AttachGoToOperation(operation);
		foreach (var toolWindow in new IToolWindow[] { terminal, search, symbols })
		{
			documents.Attach(toolWindow);
			var tab = new TabItem { Header = toolWindow.Name, Content = toolWindow.Control };
			toolWindow.TitleChanged += (s, e) => tab.Header = toolWindow.Name;
			toolWindow.RequestActivation += (s, e) => tab.IsSelected = true;
			tabs.Items.Add(tab);
		}

		tabs.Items.Add(new TabItem { Header = "Outline", Content = outline });
		var espIdf = new EspressifToolManagerControl.ModelImpl(new ESPIDFManager(new ESPIDFContext(host.Kind, AppContext.BaseDirectory)));
		tabs.Items.Add(new TabItem { Header = "ESP-IDF", Content = espIdf.Control });
		tabs.SelectionChanged += (s, e) =>
		{
			// SelectionChanged is a routed event, so selection changes inside the tabs' controls
			// bubble up here, and the Source check drops them. Only editor tabs carry a
			// DocumentPath tag, so choosing a tool tab keeps the last editor file active.
			if (e.Source == tabs && (tabs.SelectedItem as TabItem)?.Tag is DocumentPath file)
				workspace.ActiveDocument = file;
		};

		var find = new TextBox { Width = 250 };
		find.KeyDown += (s, e) =>
		{
			// Acts only on Enter, and only while the active document is valid.
			if (e.Key != Key.Enter || !workspace.ActiveDocument.IsValid)
				return;
			search.AttachSearchOperation(ResultSetOperation.FindInFile(workspace.ActiveDocument, find.Text));
			// Shows the results: the search window's tab was added in the loop above, so First
			// finds it.
			tabs.Items.OfType<TabItem>().First(t => t.Content == search.Control).IsSelected = true;
		};
		// One symbol cache, indexed under the data folder's Symbols/index path, serves every
		// go-to-symbol search and is disposed with the window.
		var symbolCache = new SymbolCache(documents, new FileTimestamps(), new SymbolVolumeFiles(Path.Combine(ProgramWorkspace.DataFolder(host.AppName), "Symbols", "index")));
		var goToSymbol = new TextBox { Width = 250 };
		goToSymbol.KeyDown += (s, e) =>
		{
			if (e.Key != Key.Enter || !terminal.CurrentDirectory.IsValid)
				return;
			// Each Enter builds a new search rooted at the terminal's current folder.
			var operation = new ProgramSymbolSearch(symbolCache, new CCodeModel(), terminal.CurrentDirectory.FullPath, goToSymbol.Text);
			annotations.Anchor = operation;
			operation.Refresh();
		};
		var fields = new StackPanel { Orientation = Orientation.Horizontal };
		fields.Children.Add(new Label { Content = "Find in file:" });
		fields.Children.Add(find);
		fields.Children.Add(new Label { Content = "Go to symbol:" });
		fields.Children.Add(goToSymbol);
		var statusLine = new OperationStatusPresenter { Reporter = status };

		var content = new DockPanel();
		DockPanel.SetDock(fields, Dock.Top);
		DockPanel.SetDock(statusLine, Dock.Bottom);
		content.Children.Add(fields);
		content.Children.Add(statusLine);
		// A DockPanel fills the remaining space with its last child by default, so the tabs must
		// be added after the docked fields and status line.
		content.Children.Add(tabs);
		window.Content = content;
		window.Closed += (s, e) => { terminal.Dispose(); search.Dispose(); symbols.Dispose(); symbolCache.Dispose(); };
	}

	// A file in the program's editor, with the caret at the position it was navigated to; the outline follows its
	// caret (C and header files, read by the C code model stand-in in stubs/).
	static void OpenEditor(TabControl tabs, DocumentPath path, SourceCoordinates? position, SemanticOutlinePresenter outline, ProgramWorkspace workspace)
	{
		// Invalid or missing files are ignored.
		if (!path.IsValid || !File.Exists(path.FullPath))
			return;
		var text = File.ReadAllText(path.FullPath);
		var document = new EditorDocument(null, new TextBuffer(text), false, null, null);
		var editor = new AdvancedEditorPresenter(document, AdvancedEditorPresenter.AdvancedEditorPresenterFlags.UseCodeFonts) { ShowLineNumberBar = true };
		// Lower-casing lets .C and .H files get an outline too.
		var extension = Path.GetExtension(path.FullPath).ToLowerInvariant();
		if (extension == ".c" || extension == ".h")
		{
			var surface = new EditorSurface(document, path);
			var controller = new CaretOutlineController(surface, surface, null, workspace.OutlinePreferences);
			controller.LoadOutline(new CCodeModel().Resolve(text, Path.GetFileName(path.FullPath)), null, 1);
			// The shared outline presenter now follows this file; other file types leave the
			// previous outline in place.
			outline.Outline = controller;
		}
		if (position.HasValue)
			document.MoveCaret(position.Value, default(SyncFlags));
		// Fill's SelectionChanged handler reads the Tag to make this file the active document.
		var tab = new TabItem { Header = Path.GetFileName(path.FullPath), Content = editor, Tag = path, IsSelected = true };
		tabs.Items.Add(tab);
		editor.FocusOnTextArea();
	}
}
