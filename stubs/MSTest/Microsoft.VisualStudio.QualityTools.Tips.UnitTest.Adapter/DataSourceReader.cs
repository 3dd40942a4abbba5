// Stand-in for MSTest's unit test adapter (Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter): reads the data rows of a data-driven test.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace Microsoft.VisualStudio.TestTools.TestTypes.Unit
{
	/// <summary>
	/// Reads a test's data source into a table. Only file data sources are read: the providers
	/// Microsoft.VisualStudio.TestTools.DataSource.CSV (first line holds the column names) and
	/// Microsoft.VisualStudio.TestTools.DataSource.XML (the table is an element name), with the
	/// file as connection string, relative to the deployment directory or holding |DataDirectory|.
	/// </summary>
	internal static class DataSourceReader
	{
		private const string CsvProvider = "Microsoft.VisualStudio.TestTools.DataSource.CSV";
		private const string XmlProvider = "Microsoft.VisualStudio.TestTools.DataSource.XML";

		public static DataTable Read(UnitTestElement element, string deploymentDirectory)
		{
			if (String.IsNullOrEmpty(element.DataProviderName) && !String.IsNullOrEmpty(element.DataSourceSettingName))
				throw new NotSupportedException(string.Format("Data source settings from the configuration file ('{0}') are not read; give the provider, file and table in the DataSource attribute.", element.DataSourceSettingName));

			string path = findFile(element.DataConnectionString, deploymentDirectory, Path.GetDirectoryName(element.CodeBase ?? element.Storage));
			if (String.Equals(element.DataProviderName, CsvProvider, StringComparison.OrdinalIgnoreCase))
				return readCsv(path);

			if (String.Equals(element.DataProviderName, XmlProvider, StringComparison.OrdinalIgnoreCase))
			{
				DataSet dataSet = new DataSet();
				dataSet.ReadXml(path);
				DataTable table = dataSet.Tables[element.DataTableName];
				if (table == null)
					throw new ArgumentException(string.Format("The file '{0}' has no table '{1}'.", path, element.DataTableName));
				return table;
			}

			throw new NotSupportedException(string.Format("The data provider '{0}' is not supported; only {1} and {2} are.", element.DataProviderName, CsvProvider, XmlProvider));
		}

		private static string findFile(string connectionString, string deploymentDirectory, string codeBaseDirectory)
		{
			if (String.IsNullOrEmpty(connectionString))
				throw new ArgumentException("The data source has no connection string (the data file).");

			// |DataDirectory| is the deployment directory; the assembly's directory is tried after it
			string file = connectionString.Replace("|DataDirectory|", "").Replace('\\', Path.DirectorySeparatorChar);
			if (connectionString.StartsWith("|DataDirectory|"))
				file = file.TrimStart(Path.DirectorySeparatorChar);
			else if (Path.IsPathRooted(file))
				return file;
			foreach (string directory in new string[] { deploymentDirectory, codeBaseDirectory })
			{
				string path = Path.Combine(directory, file);
				if (File.Exists(path))
					return path;
			}
			throw new FileNotFoundException(string.Format("Could not find the data file '{0}' in '{1}' or '{2}'.", file, deploymentDirectory, codeBaseDirectory), file);
		}

		private static DataTable readCsv(string path)
		{
			DataTable table = new DataTable(Path.GetFileName(path));
			using (StreamReader reader = new StreamReader(path))
			{
				string line = reader.ReadLine();
				if (line == null)
					return table;
				foreach (string column in splitCsvLine(line))
					table.Columns.Add(column.Trim());

				while ((line = reader.ReadLine()) != null)
				{
					if (line.Length == 0)
						continue;
					List<string> fields = splitCsvLine(line);
					DataRow row = table.NewRow();
					for (int index = 0; index < fields.Count && index < table.Columns.Count; index++)
						row[index] = fields[index];
					table.Rows.Add(row);
				}
			}
			return table;
		}

		/// <summary>Splits a line at commas outside double quotes; "" in quotes is one quote.</summary>
		private static List<string> splitCsvLine(string line)
		{
			List<string> fields = new List<string>();
			StringBuilder field = new StringBuilder();
			bool quoted = false;
			for (int index = 0; index < line.Length; index++)
			{
				char c = line[index];
				if (quoted)
				{
					if (c == '"' && index + 1 < line.Length && line[index + 1] == '"')
					{
						field.Append('"');
						index++;
					}
					else if (c == '"')
						quoted = false;
					else
						field.Append(c);
				}
				else if (c == '"')
					quoted = true;
				else if (c == ',')
				{
					fields.Add(field.ToString());
					field.Length = 0;
				}
				else
					field.Append(c);
			}
			fields.Add(field.ToString());
			return fields;
		}
	}
}
