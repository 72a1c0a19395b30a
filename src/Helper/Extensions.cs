using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Disc2Device.Helper
{
    public static class Extensions
    {
        /// <summary>
        /// Gets the nearest ancestor of type T in the visual tree, or null.
        /// </summary>
        public static T FindAncestor<T>(this DependencyObject element) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null)
            {
                T found = parent as T;
                if (found != null)
                {
                    return found;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Gets the first descendant of type T with the given name in the visual tree, or null.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string name) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T;
                FrameworkElement element = child as FrameworkElement;
                if (found != null && element != null && element.Name == name)
                {
                    return found;
                }

                found = child.FindChild<T>(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the application's active window, or its main window when none is active.
        /// </summary>
        public static Window FindActiveWindow(this Application application)
        {
            return application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? application.MainWindow;
        }

        /// <summary>
        /// Gets the text of the value's LocalizableDescriptionAttribute resource key, or the value's
        /// name when it has none.
        /// </summary>
        public static string GetLocalizedDescription(this Enum value)
        {
            LocalizableDescriptionAttribute attribute = GetAttribute<LocalizableDescriptionAttribute>(value);
            if (attribute == null)
            {
                return value.ToString();
            }
            return attribute.Description.LoadString();
        }

        /// <summary>
        /// Gets whether the value is marked with ExcludedAttribute.
        /// </summary>
        public static bool IsExcluded(this Enum value)
        {
            return GetAttribute<ExcludedAttribute>(value) != null;
        }

        private static T GetAttribute<T>(Enum value) where T : Attribute
        {
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return null;
            }
            return (T)Attribute.GetCustomAttribute(field, typeof(T));
        }
    }
}
