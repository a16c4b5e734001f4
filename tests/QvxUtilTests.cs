/*
 * Checks how QvxUtil.GetGrpcFieldType turns a storage type, a format and a decimal count into a
 * gRPC field type and a semantic type.
 */
using Garvovex.Proto;
using Xunit;

namespace IxroRa.Qvx.QvxLibrary.Tests
{
    public class QvxUtilTests
    {
        /// <summary>
        /// Text with Timestamp keeps Timestamp but gets the Text semantic type, and Text with no
        /// format or with FixedDec becomes Ascii. FloatingPoint with no format becomes FixedDec
        /// when nDec is 2, while an explicit Interval stays Interval whatever nDec is.
        /// </summary>
        [Theory]
        [InlineData(QvxFieldType.Text, FieldAttrType.Unknown, 0, FieldAttrType.Ascii, SemanticType.Values)]
        [InlineData(QvxFieldType.Text, FieldAttrType.FixedDec, 2, FieldAttrType.Ascii, SemanticType.Values)]
        [InlineData(QvxFieldType.Text, FieldAttrType.Timestamp, 0, FieldAttrType.Timestamp, SemanticType.Text)]
        [InlineData(QvxFieldType.Integer, FieldAttrType.Unknown, 0, FieldAttrType.Integer, SemanticType.Values)]
        [InlineData(QvxFieldType.FloatingPoint, FieldAttrType.Real, 0, FieldAttrType.Real, SemanticType.Values)]
        [InlineData(QvxFieldType.Integer, FieldAttrType.FixedDec, 0, FieldAttrType.FixedDec, SemanticType.Values)]
        [InlineData(QvxFieldType.FloatingPoint, FieldAttrType.Unknown, 2, FieldAttrType.FixedDec, SemanticType.Values)]
        [InlineData(QvxFieldType.Integer, FieldAttrType.Time, 0, FieldAttrType.Time, SemanticType.Values)]
        [InlineData(QvxFieldType.FloatingPoint, FieldAttrType.Interval, 3, FieldAttrType.Interval, SemanticType.Values)]
        public void GetGrpcFieldType_MapsStorageAndFormat(QvxFieldType type, FieldAttrType format, int nDec, FieldAttrType expectedType, SemanticType expectedSemanticType)
        {
            Assert.Equal(expectedType, QvxUtil.GetGrpcFieldType(type, format, nDec, out var semanticType));
            Assert.Equal(expectedSemanticType, semanticType);
        }
    }
}
