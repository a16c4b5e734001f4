using Garvovex.Proto;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Maps QVX field descriptions to gRPC field types.
    /// </summary>
    public static class QvxUtil
    {
        #region Public methods

        /// <summary>
        /// Gives the gRPC type by which a field's values are written. Text is sent as ASCII, but a
        /// text field with a date, time, timestamp or interval format keeps that format with the
        /// text semantic type, so its values go out as strings. Numbers with such a format keep
        /// it with the values semantic type; numbers with decimals or a fixed decimal format are
        /// FIXED_DEC; other integers are INTEGER and other floating point numbers REAL.
        /// </summary>
        /// <param name="type">how the source stores the values</param>
        /// <param name="formatType">the field's format type</param>
        /// <param name="nDec">the field's number of decimals</param>
        /// <param name="semanticType">how the values are sent</param>
        /// <returns>FieldAttrType</returns>
        public static FieldAttrType GetGrpcFieldType(QvxFieldType type, FieldAttrType formatType, int nDec, out SemanticType semanticType)
        {
            semanticType = SemanticType.Values;

            var isDateTimeFormat = formatType == FieldAttrType.Date || formatType == FieldAttrType.Time
                || formatType == FieldAttrType.Timestamp || formatType == FieldAttrType.Interval;

            if (type == QvxFieldType.Text)
            {
                if (!isDateTimeFormat)
                {
                    return FieldAttrType.Ascii;
                }

                semanticType = SemanticType.Text;
                return formatType;
            }

            if (isDateTimeFormat)
            {
                return formatType;
            }

            if (nDec > 0 || formatType == FieldAttrType.FixedDec)
            {
                return FieldAttrType.FixedDec;
            }

            return type == QvxFieldType.Integer ? FieldAttrType.Integer : FieldAttrType.Real;
        }

        #endregion
    }
}
