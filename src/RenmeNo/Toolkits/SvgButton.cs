/*
 * Button that shows one SVG image normally and another on hover, each drawn by an SvgViewbox taken
 * from its control template. Image URIs arrive through the NormalSource and HoverSource dependency
 * properties. A change callback pushes a new URI into the matching viewbox, and OnApplyTemplate
 * pushes the current values once the template parts exist. Because of this, it does not matter
 * whether the template or the properties arrive first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SharpVectors.Converters;

namespace RenmeNo.Toolkits
{
    public class SvgButton : Button
    {
        #region fields

        /// <summary>
        /// These stay null until OnApplyTemplate finds the template parts. They remain null if the
        /// template lacks the parts or the parts are not SvgViewbox.
        /// </summary>
        SvgViewbox m_NormalContent = null;
        SvgViewbox m_HoverContent = null;

        #endregion

        #region Dependency Property

        public static readonly DependencyProperty NormalSourceProperty = DependencyProperty.Register(
            "NormalSource",
            typeof(Uri),
            typeof(SvgButton),
            new FrameworkPropertyMetadata(null, OnNormalSourceChanged)
            );

        public static readonly DependencyProperty HoverSourceProperty = DependencyProperty.Register(
            "HoverSource",
            typeof(Uri),
            typeof(SvgButton),
            new FrameworkPropertyMetadata(null, OnHoverSourceChanged)
            );

        /// <summary>
        /// Stretch, StretchDirection and CornerRadius have no change callback, and nothing in this
        /// class uses them, so any effect they have depends on the template.
        /// </summary>
        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register(
            "Stretch",
            typeof(System.Windows.Media.Stretch),
            typeof(SvgButton),
            new PropertyMetadata(System.Windows.Media.Stretch.Uniform)
            );

        public static readonly DependencyProperty StretchDirectionProperty = DependencyProperty.Register(
            "StretchDirection",
            typeof(StretchDirection),
            typeof(SvgButton),
            new PropertyMetadata(StretchDirection.Both)
            );

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(SvgButton),
            new PropertyMetadata(new CornerRadius(0))
            );


        #endregion

        #region Ctor
        static SvgButton()
        {
            // Makes WPF look up the default style keyed by SvgButton instead of Button. That style
            // supplies the template with the named parts unless a template is set explicitly.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SvgButton), new FrameworkPropertyMetadata(typeof(SvgButton)));
        }

        #endregion

        #region Properties

        public Uri NormalSource
        {
            get { return (Uri)GetValue(NormalSourceProperty); }
            set { SetValue(NormalSourceProperty, value); }
        }

        private static void OnNormalSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (!(obj is SvgButton _this))
                return;
            _this.SetNormalContent(args.NewValue as Uri);
        }

        public Uri HoverSource
        {
            get { return (Uri)GetValue(HoverSourceProperty); }
            set { SetValue(HoverSourceProperty, value); }
        }

        private static void OnHoverSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (!(obj is SvgButton _this))
                return;
            _this.SetHoverContent(args.NewValue as Uri);
        }

        public System.Windows.Media.Stretch Stretch
        {
            get { return (System.Windows.Media.Stretch)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        public StretchDirection StretchDirection
        {
            get { return (StretchDirection)GetValue(StretchDirectionProperty); }
            set { SetValue(StretchDirectionProperty, value); }
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }


        #endregion

        /// <summary>
        /// Does nothing before the template is applied or when the new URI is null, so clearing
        /// NormalSource leaves the previous image in place.
        /// </summary>
        private void SetNormalContent(Uri uri)
        {
            if (m_NormalContent == null || uri == null)
                return;

            m_NormalContent.Source = uri;
        }

        private void SetHoverContent(Uri uri)
        {
            if (m_HoverContent == null || uri == null)
                return;

            m_HoverContent.Source = uri;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each part is looked up before its current source is applied. A source set earlier,
            // while the part was still null, takes effect here.
            m_NormalContent = GetTemplateChild("Part_NormalContent") as SvgViewbox;
            SetNormalContent(NormalSource);

            m_HoverContent = GetTemplateChild("Part_HoverContent") as SvgViewbox;
            SetHoverContent(HoverSource);
        }
    }
}
