/*
 * Toggle button that shows one of four SVG images, for checked or unchecked and normal or hovered,
 * each in its own SvgViewbox taken from the control template. Each of the four URI properties has
 * a change callback that hands its viewbox field to SetContent. OnApplyTemplate does the same with
 * the current values once the parts are found. As a result, URIs set either before or after the
 * template is applied reach the image.
 */
using SharpVectors.Converters;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RenmeNo.Toolkits
{
    public class SvgToggleButton : ToggleButton
    {
        #region fields

        /// <summary>
        /// Each of these stays null until OnApplyTemplate runs, and afterwards too if the template
        /// lacks a part of that name and type.
        /// </summary>
        SvgViewbox m_CheckedNormalContent = null;
        SvgViewbox m_CheckedHoverContent = null;
        SvgViewbox m_UnCheckedNormalContent = null;
        SvgViewbox m_UnCheckedHoverContent = null;

        #endregion

        #region Dependency Property 

        /// <summary>
        /// The callback reads the field at the moment of the change. Before the template is applied
        /// it passes null and SetContent does nothing; OnApplyTemplate applies the value later.
        /// </summary>
        public static readonly DependencyProperty CheckedNormalSourceProperty = DependencyProperty.Register(
            "CheckedNormalSource",
            typeof(Uri),
            typeof(SvgToggleButton),
            new FrameworkPropertyMetadata(null, (dd, ee) => (dd as SvgToggleButton).SetContent((dd as SvgToggleButton).m_CheckedNormalContent, ee.NewValue as Uri))
            );

        public static readonly DependencyProperty UnCheckedNormalSourceProperty = DependencyProperty.Register(
            "UnCheckedNormalSource",
            typeof(Uri),
            typeof(SvgToggleButton),
            new FrameworkPropertyMetadata(null, (dd, ee) => (dd as SvgToggleButton).SetContent((dd as SvgToggleButton).m_UnCheckedNormalContent, ee.NewValue as Uri))
            );



        public static readonly DependencyProperty CheckedHoverSourceProperty = DependencyProperty.Register(
            "CheckedHoverSource",
            typeof(Uri),
            typeof(SvgToggleButton),
            new FrameworkPropertyMetadata(null, (dd, ee) => (dd as SvgToggleButton).SetContent((dd as SvgToggleButton).m_CheckedHoverContent, ee.NewValue as Uri))
            );
        public static readonly DependencyProperty UnCheckedHoverSourceProperty = DependencyProperty.Register(
            "UnCheckedHoverSource",
            typeof(Uri),
            typeof(SvgToggleButton),
            new FrameworkPropertyMetadata(null, (dd, ee) => (dd as SvgToggleButton).SetContent((dd as SvgToggleButton).m_UnCheckedHoverContent, ee.NewValue as Uri))
            );

        /// <summary>
        /// Stretch, StretchDirection and CornerRadius have no callback, and nothing in this class
        /// uses them, so any effect comes from the template.
        /// </summary>
        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register(
            "Stretch",
            typeof(System.Windows.Media.Stretch),
            typeof(SvgToggleButton),
            new PropertyMetadata(System.Windows.Media.Stretch.Uniform)
            );

        public static readonly DependencyProperty StretchDirectionProperty = DependencyProperty.Register(
            "StretchDirection",
            typeof(StretchDirection),
            typeof(SvgToggleButton),
            new PropertyMetadata(StretchDirection.Both)
            );

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(SvgToggleButton),
            new PropertyMetadata(new CornerRadius(0))
            );

        #endregion

        #region Ctor

        static SvgToggleButton()
        {
            // The default style is looked up by SvgToggleButton rather than ToggleButton. That
            // style supplies the template and its named parts unless a template is set explicitly.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SvgToggleButton), new FrameworkPropertyMetadata(typeof(SvgToggleButton)));
        }

        #endregion

        #region Properties

        public Uri CheckedNormalSource
        {
            get { return (Uri)GetValue(CheckedNormalSourceProperty); }
            set { SetValue(CheckedNormalSourceProperty, value); }
        }


        public Uri UnCheckedNormalSource
        {
            get { return (Uri)GetValue(UnCheckedNormalSourceProperty); }
            set { SetValue(UnCheckedNormalSourceProperty, value); }
        }


        public Uri CheckedHoverSource
        {
            get { return (Uri)GetValue(CheckedHoverSourceProperty); }
            set { SetValue(CheckedHoverSourceProperty, value); }
        }


        public Uri UnCheckedHoverSource
        {
            get { return (Uri)GetValue(UnCheckedHoverSourceProperty); }
            set { SetValue(UnCheckedHoverSourceProperty, value); }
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
        /// Matches dp by reference against the four fields and sets Source on the one it matches. A
        /// null dp, a null uri, or an object that is none of the fields changes nothing, so
        /// clearing a source keeps the old image.
        /// </summary>
        private void SetContent(DependencyObject dp, Uri uri)
        {
            if (dp == null || uri == null)
                return;

            if (m_UnCheckedNormalContent == dp)
                m_UnCheckedNormalContent.Source = uri;
            else if (m_CheckedNormalContent == dp)
                m_CheckedNormalContent.Source = uri;
            else if (m_UnCheckedHoverContent == dp)
                m_UnCheckedHoverContent.Source = uri;
            else if (m_CheckedHoverContent == dp)
                m_CheckedHoverContent.Source = uri;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Each field is assigned before its SetContent call. SetContent matches dp against the
            // fields, so it would find no match for a part not yet stored.
            m_UnCheckedNormalContent = GetTemplateChild("Part_UnCheckedNormalContent") as SvgViewbox;
            SetContent(m_UnCheckedNormalContent, UnCheckedNormalSource);
            m_CheckedNormalContent = GetTemplateChild("Part_CheckedNormalContent") as SvgViewbox;
            SetContent(m_CheckedNormalContent, CheckedNormalSource);
            m_UnCheckedHoverContent = GetTemplateChild("Part_UnCheckedHoverContent") as SvgViewbox;
            SetContent(m_UnCheckedHoverContent, UnCheckedHoverSource);
            m_CheckedHoverContent = GetTemplateChild("Part_CheckedHoverContent") as SvgViewbox;
            SetContent(m_CheckedHoverContent, CheckedHoverSource);
        }
    }
}
