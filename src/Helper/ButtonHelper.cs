using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Disc2Device.Helper
{
    /// <summary>
    /// Helpers class for buttons use
    /// </summary>
    public static class ButtonHelper
    {
        /// <summary>
        /// Dependency property for button default icon
        /// </summary>
        public static readonly DependencyProperty ButtonIconDefaultProperty =
            DependencyProperty.RegisterAttached("ButtonIconDefault",
            typeof(ImageSource),
            typeof(ButtonHelper), new FrameworkPropertyMetadata { Inherits = true });

        /// <summary>
        /// Get button default icon
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static ImageSource GetButtonIconDefault(DependencyObject obj)
        {
            // Like all accessors here, this throws on a null target, as the attached-property
            // pattern expects.
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            return (ImageSource)obj.GetValue(ButtonIconDefaultProperty);
        }

        /// <summary>
        /// Set button default icon
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetButtonIconDefault(DependencyObject obj, ImageSource value)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            obj.SetValue(ButtonIconDefaultProperty, value);
        }

        /// <summary>
        /// Dependency property for button hover icon
        /// </summary>
        public static readonly DependencyProperty ButtonIconHoverProperty =
            DependencyProperty.RegisterAttached("ButtonIconHover",
            typeof(ImageSource),
            typeof(ButtonHelper), new FrameworkPropertyMetadata { Inherits = true });

        /// <summary>
        /// Get button hover icon
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static ImageSource GetButtonIconHover(DependencyObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            return (ImageSource)obj.GetValue(ButtonIconHoverProperty);
        }

        /// <summary>
        /// Set button hover icon
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetButtonIconHover(DependencyObject obj, ImageSource value)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            obj.SetValue(ButtonIconHoverProperty, value);
        }

        /// <summary>
        /// Dependency property for button disabled icon
        /// </summary>
        public static readonly DependencyProperty ButtonIconDisabledProperty =
            DependencyProperty.RegisterAttached("ButtonIconDisabled",
            typeof(ImageSource),
            typeof(ButtonHelper), new FrameworkPropertyMetadata { Inherits = true });

        /// <summary>
        /// Get button disabled icon
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static ImageSource GetButtonIconDisabled(DependencyObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            return (ImageSource)obj.GetValue(ButtonIconDisabledProperty);
        }

        /// <summary>
        /// Set button disabled icon
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetButtonIconDisabled(DependencyObject obj, ImageSource value)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            obj.SetValue(ButtonIconDisabledProperty, value);
        }
    }
}
