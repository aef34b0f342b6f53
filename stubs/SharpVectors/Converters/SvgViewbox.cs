// SharpVectors 的替代实现：SvgViewbox 只保存 Source，不渲染 SVG（没有 SVG 渲染器，控件保持空白）
using System;
using System.Windows;
using System.Windows.Controls;

namespace SharpVectors.Converters
{
    /// <summary>
    /// Stores Source only; unlike SharpVectors, renders no SVG.
    /// </summary>
    public class SvgViewbox : Viewbox
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(Uri), typeof(SvgViewbox));

        public Uri Source
        {
            get => (Uri)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }
}
