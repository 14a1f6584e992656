// Stand-in for WixToolset.Dtf.WindowsInstaller.Database over Windows Installer (msi.dll). A package (".msi") here is a JSON
// file of tables, each an object from primary key to its one other column, e.g.
// {"Property":{"ProductCode":"{...}","UpgradeCode":"{...}","ProductName":"Name","ProductVersion":"1.0.0.0","ALLUSERS":"1",
//  "INSTALLDIR":"/opt/name"},"Feature":{"Main":1,"Extra":2},"File":{"bin/name.txt":"file content"}}
// Queries: SELECT `Column` FROM `Table` [WHERE `Column` = 'value'], where the key column is named like its table.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WixToolset.Dtf.WindowsInstaller
{
	public enum DatabaseOpenMode
	{
		ReadOnly
	}

	public class Database : IDisposable
	{
		private readonly JObject tables;

		public Database(string filePath, DatabaseOpenMode openMode)
		{
			tables = Read(filePath);
		}

		internal static JObject Read(string filePath)
		{
			string text;
			try
			{
				text = File.ReadAllText(filePath);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
			{
				throw new InstallerException(1619, new Record("This installation package could not be opened. Verify that the package exists and that you can access it. [1]", ex.Message));
			}
			try
			{
				return JObject.Parse(text);
			}
			catch (JsonException)
			{
				throw new InstallerException(1620, new Record("This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package. [1]", filePath));
			}
		}

		public object ExecuteScalar(string sqlFormat, params object[] args)
		{
			string sql = args.Length > 0 ? string.Format(sqlFormat, args) : sqlFormat;
			Match m = Regex.Match(sql, @"^\s*SELECT\s+`?(\w+)`?\s+FROM\s+`?(\w+)`?(?:\s+WHERE\s+`?(\w+)`?\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
			if (!m.Success || !(tables[m.Groups[2].Value] is JObject table))
			{
				throw new InstallerException(1615, new Record("SQL query syntax invalid or unsupported: [1]", sql));
			}
			string tableName = m.Groups[2].Value;
			object Column(JProperty row, string column) => column == tableName ? row.Name : (row.Value as JValue)?.Value;
			JProperty match = table.Properties().FirstOrDefault(row => !m.Groups[3].Success || Convert.ToString(Column(row, m.Groups[3].Value)) == m.Groups[4].Value);
			return match == null ? null : Column(match, m.Groups[1].Value);
		}

		public void Dispose()
		{
		}
	}
}
