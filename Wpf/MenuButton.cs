/*
 * A borderless, text-only menu button whose look is set from outside: the caller passes scale,
 * offset and selection to ApplyVisualState, and the button applies them to transforms and a glow
 * effect it creates once. The control template is replaced by a transparent Border around a
 * ContentPresenter, so neither the default button chrome nor the focus rectangle is drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace MediaCenter.Wpf
{
    public class MenuButton : Button
    {
        private readonly ScaleTransform _scaleTransform;
        private readonly TranslateTransform _translateTransform;
        private readonly DropShadowEffect _glowEffect;

        public MenuButton()
        {
            HorizontalContentAlignment = HorizontalAlignment.Left;
            VerticalContentAlignment = VerticalAlignment.Center;
            Background = Brushes.Transparent;
            BorderBrush = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            Margin = new Thickness(0, 2, 0, 2);
            Padding = new Thickness(18, 8, 18, 8);
            FontSize = 42;
            FontWeight = FontWeights.SemiBold;
            Foreground = Brushes.White;
            Cursor = System.Windows.Input.Cursors.Hand;
            FocusVisualStyle = null;
            Template = BuildTemplate();

            _scaleTransform = new ScaleTransform(1.0, 1.0);
            _translateTransform = new TranslateTransform(0, 0);
            // Scale is applied before translation, so translateX and translateY are in unscaled
            // pixels. With the default origin at the top-left corner, scaling grows the button to
            // the right and downwards.
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(_scaleTransform);
            transformGroup.Children.Add(_translateTransform);
            RenderTransform = transformGroup;

            // A drop shadow with zero depth spreads evenly around the content and acts as a glow.
            // Starting fully transparent with no blur keeps it invisible until the button is
            // selected.
            _glowEffect = new DropShadowEffect
            {
                BlurRadius = 0,
                Color = Color.FromArgb(0, 0, 0, 0),
                ShadowDepth = 0,
                Opacity = 1.0
            };
            Effect = _glowEffect;
        }

        /// <summary>
        /// Changes the existing transform and effect objects rather than replacing them, so
        /// repeated calls reuse the same instances. Selection adds a 24-pixel light-blue halo at
        /// about 64% opacity (alpha 164 of 255).
        /// </summary>
        public void ApplyVisualState(bool selected, double scale, double translateX, double translateY)
        {
            _scaleTransform.ScaleX = scale;
            _scaleTransform.ScaleY = scale;
            _translateTransform.X = translateX;
            _translateTransform.Y = translateY;
            if (selected)
            {
                _glowEffect.BlurRadius = 24;
                _glowEffect.Color = Color.FromArgb(164, 92, 214, 255);
            }
            else
            {
                _glowEffect.BlurRadius = 0;
                _glowEffect.Color = Color.FromArgb(0, 0, 0, 0);
            }
        }

        private static ControlTemplate BuildTemplate()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Binding the presenter's Margin to the button's Padding makes Padding the text inset,
            // because the template uses Padding nowhere else.
            content.SetBinding(ContentPresenter.MarginProperty, new System.Windows.Data.Binding("Padding")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            border.AppendChild(content);

            // The template targets Button, which this subclass satisfies.
            return new ControlTemplate(typeof(Button))
            {
                VisualTree = border
            };
        }
    }
}
