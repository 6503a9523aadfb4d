/*
 * Builds flat WPF buttons whose default chrome is replaced by a rounded border that changes
 * background on mouse-over. CaptionButton makes a small white-glyph button on top of the
 * FlatButtonTemplate helper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace YQWorkSetup
{
    /// <summary>
    /// 扁平按钮与按钮模板。
    /// </summary>
    public static class Ui
    {
        public static Button CaptionButton(string glyph, Action onClick)
        {
            var btn = new Button
            {
                Content = glyph, Width = 30, Height = 26, Foreground = Brushes.White,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand, Focusable = false
            };
            // The hover colour is white at alpha 51 of 255, about a 20% light overlay on whatever
            // shows through the transparent button.
            btn.Template = FlatButtonTemplate(Colors.Transparent,
                System.Windows.Media.Color.FromArgb(51, 255, 255, 255), 4);
            // The click's sender and arguments are dropped, so onClick gets no context.
            btn.Click += (s, e) => onClick();
            return btn;
        }

        public static ControlTemplate FlatButtonTemplate(System.Windows.Media.Color normal, System.Windows.Media.Color hover, double radius)
        {
            var t = new ControlTemplate(typeof(Button));
            // The name "bd" lets the trigger's setter target this border by TargetName.
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(normal));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            // While the pointer is over the button, the border background switches to the hover
            // brush and reverts when it leaves.
            var trig = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            trig.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hover), "bd"));
            t.Triggers.Add(trig);
            return t;
        }
    }
}
