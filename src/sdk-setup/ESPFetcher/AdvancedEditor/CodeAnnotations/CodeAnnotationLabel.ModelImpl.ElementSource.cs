/*
 * Decides, line by line during an editor layout pass, which annotation element a line gets. Each
 * pass opens a LayoutPass session that reads the line's IAnnotationSource items. A line with no
 * items gets no element. Items without any link that has elements produce an invisible
 * placeholder, and items with such links produce a label model bound to those links. An element
 * already on the line is reused when its type fits, so its subscriptions and control survive the
 * re-layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Interfaces;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public partial class CodeAnnotationLabel
    {
        public class ElementSource : ILayoutProvider2
        {
            public ElementSource(IWidgetFactory presenterCreator)
            {
                PresenterCreator = presenterCreator;
            }
            public IWidgetFactory PresenterCreator { get; }

            class LayoutPass : ILayoutPassSession, IDisposable
            {
                ElementSource _Source;
                IEditorContext _Ctx;
                public LayoutPass(ElementSource owner, IEditorContext ctx)
                {
                    _Source = owner;
                    _Ctx = ctx;
                }
                public ReadyState Pass { get { return ReadyState.Pending; } }

                public ILayoutElement CreateLineRelatedElement(ILineView line, ILayoutElement currentElement)
                {
                    // GetItems may return null; the null-conditional then leaves tags null, which
                    // the next check treats as empty.
                    var tags = line.Line.GetItems(false)?.OfType<IAnnotationSource>().ToArray();
                    if (tags.IsNullOrEmpty())
                        return null;

                    // Only links whose Elements list is non-empty count, and a null Links
                    // collection is treated as empty.
                    var validLinks =
                        tags.SelectMany(e => e.Links.EnsureNotNull())
                        .Where(f => !f.Elements.IsNullOrEmpty()).ToArray();
                    if (validLinks.IsNullOrEmpty())
                    {
                        // The placeholder still receives the tags, so it hears their Changed
                        // events and can request a re-layout once links appear.
                        var currentDummy = currentElement as DummyTrackingModel;
                        if (currentDummy == null)
                            currentDummy = new DummyTrackingModel(line.Rebuilder, line.InteractiveControlsLayer);
                        currentDummy.Tags = tags;
                        return currentDummy;
                    }
                    var currentModel = currentElement as ModelImpl;
                    if (currentModel == null)
                        currentModel = new ModelImpl(line.Rebuilder, line.InteractiveControlsLayer, _Source.PresenterCreator);
                    // AttachLinks does nothing when the links form the same sequence as before.
                    currentModel.AttachLinks(validLinks);
                    currentModel.Tags = tags;
                    return currentModel;
                }

                public void Dispose()
                {

                }
            }
            public ILayoutPassSession BeginLayoutPass(IEditorContext ctx)
            {
                return new LayoutPass(this, ctx);
            }
        }

        /// <summary>
        /// A zero-size element with no control. Its IsIrrelevant returns true once any tag has
        /// links, so ModelBase's change handler invalidates the layout and the next pass replaces
        /// it with a ModelImpl.
        /// </summary>
        private class DummyTrackingModel : ModelBase
        {
            public DummyTrackingModel(ILayoutInvalidator rebuilder, IControlsLayer destination) : base(rebuilder, destination)
            {
            }

            public override UIElement Control => null;

            protected override bool IsIrrelevant(bool hasLinks) => hasLinks;

            public override Severity LayoutKind => Severity.Hint;

            public override void ArrangeOnLayer(ILineView host, LayerClip bounds) { }

            public override Size Measure(Size availableSize)
            {
                return new Size();
            }
        }
    }
}
