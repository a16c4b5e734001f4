using System.Runtime.Serialization;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// How the source stores a field's values.
    /// </summary>
    public enum QvxFieldType
    {
        Text,
        Integer,
        FloatingPoint
    }

    /// <summary>
    /// How a field's values are to be read: the format type and the number of decimals.
    /// </summary>
    [DataContract]
    public class FieldAttributes
    {
        [DataMember(Name = "qType")]
        public Garvovex.Proto.FieldAttrType Type { get; set; }

        [DataMember(Name = "qnDec")]
        public int nDec { get; set; }
    }

    /// <summary>
    /// A field of a table.
    /// </summary>
    [DataContract]
    public class QvxField
    {
        [DataMember(Name = "qName")]
        public string FieldName { get; set; }

        [DataMember(Name = "qType")]
        public QvxFieldType Type { get; set; }

        [DataMember(Name = "qFieldAttributes")]
        public FieldAttributes FieldFormat { get; set; } = new FieldAttributes();
    }

    /// <summary>
    /// A table and its fields, as listed by the getTables command.
    /// </summary>
    [DataContract]
    public class QvxTable
    {
        [DataMember(Name = "qName")]
        public string TableName { get; set; }

        [DataMember(Name = "qFields")]
        public QvxField[] Fields { get; set; }
    }

    /// <summary>
    /// The table a data load sends: its name and fields.
    /// </summary>
    public class QvxDataTable : QvxTable
    {
    }
}
