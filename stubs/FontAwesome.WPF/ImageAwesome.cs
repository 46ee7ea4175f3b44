// Stand-in for FontAwesome.WPF's ImageAwesome control, which draws a FontAwesome icon. There is
// no icon font here: the control draws a plain circle outline in its Foreground, whatever the
// Icon, and Spin is kept but does not rotate anything.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    /// <summary>
    /// Only the icons that the pages name.
    /// </summary>
    public enum FontAwesomeIcon
    {
        ArrowLeft,
        CheckCircle,
        Cog,
        CommentOutline,
        Eye,
        Globe,
        InfoCircle,
        QuestionCircle,
        Spinner
    }

    public class ImageAwesome : FrameworkElement
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(FontAwesomeIcon), typeof(ImageAwesome),
                new FrameworkPropertyMetadata(default(FontAwesomeIcon), FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SpinProperty =
            DependencyProperty.Register("Spin", typeof(bool), typeof(ImageAwesome),
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush), typeof(ImageAwesome),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public bool Spin
        {
            get { return (bool)GetValue(SpinProperty); }
            set { SetValue(SpinProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double radius = System.Math.Min(ActualWidth, ActualHeight) / 2;
            if (radius <= 1)
                return;
            drawingContext.DrawEllipse(null, new Pen(Foreground, 1), new Point(ActualWidth / 2, ActualHeight / 2), radius - 0.5, radius - 0.5);
        }
    }
}
