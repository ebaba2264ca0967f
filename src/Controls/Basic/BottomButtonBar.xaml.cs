/*
 * Shows a bar of dialog buttons whose list comes from the inner ControllerImpl. Three inputs each
 * rebuild the controller's whole Buttons array, so whichever was applied last decides what is
 * shown: the CommonButtons flags, the CustomButtons string, or a list of ILabelledItem.
 * Button_Click expects the clicked element's DataContext to be a ButtonModel. It turns that model
 * into a ButtonClicked event carrying the button's type, index and source item. The buttons are
 * built once in the constructor and again whenever either property changes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Abstractions;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Interaction logic for BottomButtonBar.xaml
    /// </summary>
    public partial class BottomButtonBar
    {
        /// <summary>
        /// The default OKCancel never passes through OnPropertyChanged, because WPF raises no
        /// change for a default value. That is why the constructor builds the initial buttons
        /// explicitly.
        /// </summary>
        public static readonly TypedDependencyProperty<CommonBarButton> CommonButtonsProperty = PropertyRegistrar<CommonBarButton>.Register2<BottomButtonBar>(nameof(CommonButtons), CommonBarButton.OKCancel, RenderOptions2.None2);
        /// <summary>
        /// The default is null, and CreateCustomButtons treats null as an empty definition, giving
        /// no buttons.
        /// </summary>
        public static readonly TypedDependencyProperty<string> CustomButtonsProperty = PropertyRegistrar<string>.Register2<BottomButtonBar>(nameof(CustomButtons), null, RenderOptions2.None2);
        /// <summary>
        /// One controller is created per bar and never replaced, so any bindings to it stay valid
        /// across rebuilds.
        /// </summary>
        public ControllerImpl Controller { get; } = new ControllerImpl();

        public BottomButtonBar()
        {
            InitializeComponent();
            // This must follow InitializeComponent. It builds from the current CommonButtons
            // value, which is still the default at this point.
            Controller.CreateCommonButtons(CommonButtons);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A click from an element whose DataContext is not a ButtonModel raises nothing.
            var m = (sender as FrameworkElement)?.DataContext as ControllerImpl.ButtonModel;
            if (m != null)
                ButtonClicked?.Invoke(this, new ButtonClickEventArgs(m.Type, m.ButtonIndex, m.InnerModel));
        }

        /// <summary>
        /// The input is copied with ToArray, and a null argument throws there. This bypasses both
        /// properties, so a later change to CommonButtons or CustomButtons rebuilds over these
        /// buttons.
        /// </summary>
        public void CreateCustomButtons(IEnumerable<ILabelledItem> buttonsData) => Controller.CreateCustomButtons(buttonsData.ToArray());

        /// <summary>
        /// Raised when a button is clicked.
        /// </summary>
        public event EventHandler<ButtonClickEventArgs> ButtonClicked;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Only these two properties trigger a rebuild. Each one replaces the buttons produced
            // by the other.
            if (CommonButtonsProperty.IsPropertyKey(e.Property))
                Controller.CreateCommonButtons((CommonBarButton)e.NewValue);
            else if (CustomButtonsProperty.IsPropertyKey(e.Property))
                Controller.CreateCustomButtons((string)e.NewValue);
        }
        public CommonBarButton CommonButtons
        {
            get => CommonButtonsProperty.Get(this);
            set => CommonButtonsProperty.Set(this, value);
        }
        /// <summary>
        /// A string containing semicolon-separated text names of buttons, which can start with '+' for a default button or '-' for a cancel button.
        /// </summary>
        public string CustomButtons
        {
            get => CustomButtonsProperty.Get(this);
            set => CustomButtonsProperty.Set(this, value);
        }

        public class ControllerImpl : NotifyingModel
        {
            ButtonModel[] _Buttons;

            public ControllerImpl() { }

            public ButtonModel[] Buttons
            {
                get => _Buttons;
                // The setter only notifies when the whole array is replaced, so callers build a
                // new array rather than editing elements in place.
                set
                {
                    _Buttons = value;
                    RaisePropertyChanged(nameof(Buttons));
                }
            }

            public void CreateCommonButtons(CommonBarButton buttonTypes)
            {
                var models = new List<ButtonModel>();
                // The order is always OK, Cancel, Apply, whatever the flag order. Indices count
                // only the included buttons: OK|Apply gives OK at index 0 and Apply at index 1. A
                // value with none of the three flags gives an empty array.
                foreach (var b in new[] { CommonBarButton.OK, CommonBarButton.Cancel, CommonBarButton.Apply })
                    if ((buttonTypes & b) != 0)
                        models.Add(new ButtonModel(b, models.Count));
                Buttons = models.ToArray();
            }

            public void CreateCustomButtons(string definition)
            {
                if (definition == null)
                    definition = "";
                var models = new List<ButtonModel>();
                // For example, "+Save;-Close;;Help" yields three buttons: Save (index 0, default),
                // Close (index 1, cancel) and Help (index 2). The empty entry is dropped.
                foreach (var t in definition.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    models.Add(new ButtonModel(t.TrimStart('+', '-'), models.Count, true, t.StartsWith("+"), t.StartsWith("-")));
                Buttons = models.ToArray();
            }

            public void CreateCustomButtons(ILabelledItem[] modelsData)
            {
                // Each model's index equals its position in modelsData.
                Buttons = Enumerable.Range(0, modelsData.Length).ArraySelect(a => new ButtonModel(modelsData[a], a));
            }
            public class ButtonModel
            {
                /// <summary>
                /// This throws for any value other than exactly OK, Cancel or Apply, including
                /// combined flags. CreateCommonButtons passes only single values.
                /// </summary>
                public ButtonModel(CommonBarButton t, int buttonIndex)
                {
                    switch (t)
                    {
                        case CommonBarButton.OK:
                            Text = "_OK";
                            IsDefault = true;
                            break;
                        case CommonBarButton.Cancel:
                            Text = "_Cancel";
                            IsCancel = true;
                            break;
                        case CommonBarButton.Apply:
                            Text = "_Apply";
                            break;
                        default:
                            throw new ArgumentException("Invalid button type: " + t);
                    }
                    Type = t;
                    ButtonIndex = buttonIndex;
                }

                /// <summary>
                /// Buttons built this way leave Type at default(CommonBarButton) and InnerModel at
                /// null.
                /// </summary>
                public ButtonModel(string text, int buttonIndex, bool enabled = true, bool isDefault = false, bool isCancel = false)
                {
                    Text = text;
                    IsEnabled = enabled;
                    IsDefault = isDefault;
                    IsCancel = isCancel;
                    ButtonIndex = buttonIndex;
                }

                /// <summary>
                /// Label becomes Text, IsSelected becomes IsDefault and IsReadOnly becomes
                /// IsCancel. The item is kept as InnerModel so the click event can return it.
                /// </summary>
                public ButtonModel(ILabelledItem data, int index) : this(data.Label, index, true, data.IsSelected, data.IsReadOnly)
                {
                    InnerModel = data;
                }

                public string Text { get; }
                /// <summary>
                /// Underscores are removed: "_Cancel" gives "Cancel". A null Text gives null.
                /// </summary>
                public string AutomationID => Text?.Replace("_", "");
                public bool IsEnabled { get; set; } = true;
                public bool IsDefault { get; set; }
                public bool IsCancel { get; set; }
                public CommonBarButton Type { get; }
                public int ButtonIndex;
                public ILabelledItem InnerModel;
            }
        }
    }
}

/// <summary>
/// For buttons created from the CustomButtons string, ClickedButton is default(CommonBarButton) and
/// Model is null. Index is the button's position in the bar.
/// </summary>
public class ButtonClickEventArgs : EventArgs
{
    public readonly Dravidor.GUI.Portable.Controls.Basic.CommonBarButton ClickedButton;
    public readonly int Index;
    public readonly ILabelledItem Model;
    public ButtonClickEventArgs(Dravidor.GUI.Portable.Controls.Basic.CommonBarButton button, int index, ILabelledItem model)
    {
        ClickedButton = button;
        Index = index;
        Model = model;
    }
}
