/*
 * A Button subclass that adds six dependency properties: text, size, type, colour, icon and arrow.
 * It picks up its default style by its own type. This class only stores the values and does not
 * react to them, so whatever they change on screen comes from that style.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace MitaLia
{
    public class LinkButton :Button
    {
        public static readonly DependencyProperty TextProperty;
        public static readonly DependencyProperty SizeProperty;
        public static readonly DependencyProperty TypeProperty;
        public static readonly DependencyProperty ColorProperty;
        public static readonly DependencyProperty IconProperty;
        public static readonly DependencyProperty ArrowProperty;
        /// <summary>
        /// Selects between a text link and an icon link. The default is Text.
        /// </summary>
        public enum LinkButtonType
        {
            Text,
            Icon
        }
        /// <summary>
        /// Named colour choices. The default is Blue. The enum only names them; it does not map
        /// them to brushes.
        /// </summary>
        public enum LinkButtonColor
        {
            Blue,
            Grey,
            GreyBlue,
            DarkBlue,
            White
        }

        /// <summary>
        /// The static constructor registers every property before any instance exists, as
        /// dependency properties require. The defaults are an empty Text, Size 15, Type Text, Color
        /// Blue, a null Icon and Arrow off.
        /// </summary>
        static LinkButton()
        {
            TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(LinkButton), new PropertyMetadata(""));
            SizeProperty = DependencyProperty.Register("Size", typeof(int), typeof(LinkButton), new PropertyMetadata(15));
            TypeProperty = DependencyProperty.Register("Type", typeof(LinkButtonType), typeof(LinkButton), new PropertyMetadata(LinkButtonType.Text));
            ColorProperty = DependencyProperty.Register("Color", typeof(LinkButtonColor), typeof(LinkButton), new PropertyMetadata(LinkButtonColor.Blue));
            IconProperty = DependencyProperty.Register("Icon", typeof(string), typeof(LinkButton), new PropertyMetadata(null));
            ArrowProperty = DependencyProperty.Register("Arrow", typeof(bool), typeof(LinkButton), new PropertyMetadata(false));
            // Without this override the control would use the plain Button style. WPF looks up the
            // theme style keyed by typeof(LinkButton) instead.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LinkButton), new FrameworkPropertyMetadata(typeof(LinkButton)));
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public int Size
        {
            get { return (int)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }
        /// <summary>
        /// Browsable(true) lists these enum properties in designer property grids.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public LinkButtonType Type
        {
            get { return (LinkButtonType)GetValue(TypeProperty); }
            set { SetValue(TypeProperty,value); }
        }
        [System.ComponentModel.Browsable(true)]
        public LinkButtonColor Color
        {
            get { return (LinkButtonColor)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }
        public string Icon
        {
            get { return (string)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        public bool Arrow
        {
            get { return (bool)GetValue(ArrowProperty); }
            set { SetValue(ArrowProperty, value); }
        }
    }
}
