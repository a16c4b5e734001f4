/*
 * Defines the data contract shapes for command replies: lists of data sources, databases, tables
 * and fields, plus a plain message. Each DataMember Name fixes the key a data contract serializer
 * writes, which is why property names such as Datasources and Id differ from the emitted keys.
 * Every reply type derives from the empty QvDataContractResponse, so one declared type can carry
 * any of them.
 */
using System.Runtime.Serialization;

namespace IxroRa.Qvx.QvxLibrary
{
	[DataContract]
	public class QvDataContractDatasourcesListResponse : QvDataContractResponse
	{
		[DataMember(Name = "dataSources")]
		public DataSource[] Datasources { get; set; }

		public QvDataContractDatasourcesListResponse()
		{
		}
	}


	[DataContract]
	public class DataSource
	{
		[DataMember(Name = "dataSourceId")]
		public string Id { get; set; }

		[DataMember(Name = "dataSourceName")]
		public string Name { get; set; }

		[DataMember(Name = "dataSourcePropertyName")]
		public string PropertyName { get; set; }

		[DataMember(Name = "provider")]
		public string Provider { get; set; }

		[DataMember(Name = "providerName")]
		public string ProviderName { get; set; }

		/// <summary>
		/// Written under the key "name" alongside "dataSourceName". Nothing here copies Name into
		/// it, so both properties must be set for both keys to carry the value.
		/// </summary>
		[DataMember(Name = "name")]
		// Field name changed from `name`->`dataSourceName`, kept for compatibility.
		public string NameCompatibility { get; set; }

		[DataMember(Name = "capabilities")]
		public string[] Capabilities { get; set; }
	}


	[DataContract]
	public class QvDataContractResponse
	{


		public QvDataContractResponse()
		{
		}
	}



	[DataContract]
	public class Info : QvDataContractResponse
	{
		[DataMember(Name = "qMessage")]
		public string qMessage { get; set; }

		public Info()
		{
		}
	}



	[DataContract]
	public class QvDataContractDatabaseListResponse : QvDataContractResponse
	{
		[DataMember(Name = "qDatabases")]
		public Database[] qDatabases { get; set; }

		public QvDataContractDatabaseListResponse()
		{
		}
	}



	[DataContract]
	public class Database
	{
		[DataMember(Name = "qName")]
		public string qName { get; set; }


		public Database()
		{
		}
	}


	[DataContract]
	public class QvDataContractTableListResponse : QvDataContractResponse
	{
		[DataMember(Name = "qTables")]
		public System.Collections.Generic.List<QvxTable> qTables { get; set; }

		public QvDataContractTableListResponse()
		{
		}
	}


	[DataContract]
	public class QvDataContractFieldListResponse : QvDataContractResponse
	{
		[DataMember(Name = "qFields")]
		public QvxField[] qFields { get; set; }

		public QvDataContractFieldListResponse()
		{
		}
	}
}
