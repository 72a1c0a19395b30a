/*
 * A marker attribute that carries no data; it only tags whatever it is applied to.
 */
namespace Disc2Device
{
    using System;
    [Serializable]
    public class ExcludedAttribute : Attribute
    {
        public ExcludedAttribute()
            : base()
        {
        }
    }
}
