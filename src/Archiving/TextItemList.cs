/*
 * Wraps a list of plain strings as editable items in an observable collection. Each input string
 * becomes a TextItem, Create supplies blank ones, and ItemTexts reads the current titles back.
 * Edits go through the editor returned by Build, which keeps a working copy and writes it back
 * only on Release.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Lists;

public class TextItemList : IItemCollectionSource
{
    public ObservableCollection<IBuildableItem> Items
    {
        get { return items; }
    }

    private readonly ObservableCollection<IBuildableItem> items = new ObservableCollection<IBuildableItem>();

    public TextItemList(IEnumerable<string> existingStrings)
    {
        foreach (string s in existingStrings.EnsureNotNull())
            Items.Add(new TextItem(s));
    }

    /// <summary>
    /// OfType skips any entry in Items that is not a TextItem, so such entries never appear in the
    /// returned array.
    /// </summary>
    public string[] ItemTexts => Items.OfType<TextItem>().ArraySelect(x => x.Title);

    public IBuildableItem Create()
    {
        return new TextItem("");
    }

    public class TextItem : IBuildableItem
    {
        private string title;
        public TextItem(string title)
        {
            Title = title;
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public IReleasable Build()
        {
            // Each call returns a new editor seeded from Title; if the editor is dropped without
            // Release, the item keeps its old title.
            return new TextEditor(this);
        }

        private class TextEditor : IStringEditingContext, IReleasable, IDisposable
        {
            private TextItem owner;
            private string text;

            public string Text
            {
                get { return text; }
                set { text = value; }
            }

            public TextEditor(TextItem item)
            {
                owner = item;
                Text = item.Title;
            }

            public void Release()
            {
                owner.Title = Text;
            }

            /// <summary>
            /// Dispose is empty, so disposing commits nothing; only Release writes the text back.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
