using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls
{
    /// <summary>
    /// Represents a control similar to section headers in classical Windows settings dialogs.
    /// </summary>
    public class SettingsGroupBox : ContentControl
    {
        /// <summary>
        /// The image shown in the header.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(SettingsGroupBox));

        /// <summary>
        /// The main text of the header.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(SettingsGroupBox), new PropertyMetadata(""));

        /// <summary>
        /// The background of the 'header'.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty = DependencyProperty.Register(nameof(HeaderBackground), typeof(Brush), typeof(SettingsGroupBox), new PropertyMetadata(SystemColors.ControlBrush));

        /// <summary>
        /// Path relative to the assembly root. The constructor turns it into a pack component URI
        /// under the running assembly's name.
        /// </summary>
        const string TemplateUri = @"Controls/SettingsGroupBox.xaml";

        /// <summary>
        /// The image shown in the header.
        /// </summary>
        public ImageSource ImageSource { get { return (ImageSource)GetValue(ImageSourceProperty); } set { SetValue(ImageSourceProperty, value); } }
        /// <summary>
        /// The main text of the header.
        /// </summary>
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        /// <summary>
        /// The background of the header area.
        /// </summary>
        public Brush HeaderBackground { get { return (Brush)GetValue(HeaderBackgroundProperty); } set { SetValue(HeaderBackgroundProperty, value); } }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsGroupBox"/> class.
        /// </summary>
        public SettingsGroupBox()
        {
            // Using the running assembly's name keeps the URI on this library even when another
            // assembly hosts the control, e.g. "/<name>;component/Controls/SettingsGroupBox.xaml".
            var asmName = Assembly.GetExecutingAssembly().GetName().Name;
            // Each instance builds and merges its own dictionary, so the template is loaded once
            // per control, not shared.
            this.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/" + asmName + ";component/" + TemplateUri, UriKind.RelativeOrAbsolute) });
        }
    }
}
