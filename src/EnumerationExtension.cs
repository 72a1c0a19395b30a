/*
 * Turns an enum type into an array of EnumerationMember records for XAML binding. A record is made
 * for each value that the IsExcluded extension does not filter out, holding its integer value, its
 * boxed value and its localized description, and the last record is flagged IsTheLast.
 */
using System;
using System.Linq;
using System.Windows.Markup;
using Disc2Device.Helper;

namespace Disc2Device
{
    public class EnumerationExtension : MarkupExtension
    {
        private Type _enumType;

        public EnumerationExtension(Type enumType)
        {
            if (enumType == null)
                throw new ArgumentNullException("enumType");

            EnumType = enumType;
        }

        public Type EnumType
        {
            get { return _enumType; }
            private set
            {
                if (_enumType == value)
                    return;

                // A nullable enum type also passes this check, and the type is stored exactly as
                // given, without being unwrapped.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;

                if (enumType.IsEnum == false)
                    throw new ArgumentException("Type must be an Enum.");

                _enumType = value;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var enumValues = Enum.GetValues(EnumType)
                .Cast<object>().Where( enumValue => !IsExcluded(enumValue as Enum)).Select(enumValue => new EnumerationMember
                {
                    IsTheLast = false,
                    IntValue = (int)enumValue,
                    Value = enumValue,
                    Description = (enumValue as Enum).GetLocalizedDescription()
                }).ToArray(); // lock in Last element value

            // ToArray fixes the instances so that the flag set here persists; for example, values
            // A, B and C with B excluded yield two members with C flagged, while an empty result
            // gets no flag.
            if (enumValues.Length > 0)
                enumValues[enumValues.Length - 1].IsTheLast = true;
            return enumValues;
        }

        private static bool IsExcluded(Enum value)
        {
            return value.IsExcluded();
        }

        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
            public int IntValue { get; set; }
            public bool IsTheLast { get; set; }
        }
    }
}
