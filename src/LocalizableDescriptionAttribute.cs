/*
 * A description attribute that keeps a resource key as its base description, with a separate
 * settable LocalizedDescription string.
 */
namespace Disc2Device
{
    using System;
    using System.ComponentModel;

    [Serializable]
    public class LocalizableDescriptionAttribute : DescriptionAttribute
    {
        public LocalizableDescriptionAttribute(string resourceKey)
            : base(resourceKey)
        {
        }

        public string LocalizedDescription { get; set; }
    }
}
