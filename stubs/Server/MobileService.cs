// Stand-in for the ElbeZo server's SOAP web service (MobileService.asmx, SOAP 1.1, document/literal, http://tempuri.org/).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace ElbeZoServer
{
    internal class MobileService
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Ns = "http://tempuri.org/";
        private readonly Store _store;

        public MobileService(Store store)
        {
            _store = store;
        }

        /// <summary>
        /// Every request is read as a SOAP envelope, so a GET such as ?wsdl, which ASMX answers
        /// with the service description, fails in this stub.
        /// </summary>
        public void Handle(HttpListenerContext ctx)
        {
            var doc = new XmlDocument();
            doc.Load(ctx.Request.InputStream);
            // ASP.NET web services route SOAP 1.1 calls by the SOAPAction header by default; this
            // stub ignores that header and dispatches on the first element in the Body.
            var call = doc.GetElementsByTagName("Body", SoapNs)[0].ChildNodes.OfType<XmlElement>().First();
            var output = new MemoryStream();
            using (var w = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("soap", "Envelope", SoapNs);
                w.WriteStartElement("soap", "Body", SoapNs);
                try
                {
                    object result = Call(call);
                    w.WriteStartElement(call.LocalName + "Response", Ns);
                    w.WriteStartElement(call.LocalName + "Result", Ns);
                    if (result is DataSet ds)
                    {
                        ds.WriteXmlSchema(w);
                        ds.WriteXml(w, XmlWriteMode.DiffGram);
                    }
                    else
                        w.WriteString((string)result);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                catch (Exception ex)
                {
                    ctx.Response.StatusCode = 500;
                    w.WriteStartElement("soap", "Fault", SoapNs);
                    w.WriteElementString("faultcode", "soap:Server");
                    // ASMX wraps the exception text in its own "Server was unable to process
                    // request." message; this stub sends only the bare exception message.
                    w.WriteElementString("faultstring", ex.Message);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            Program.Reply(ctx, output.ToArray(), "text/xml; charset=utf-8");
        }

        private object Call(XmlElement call)
        {
            Func<string, XmlElement> arg = name => call.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name);
            switch (call.LocalName)
            {
                case "SendMobileData":
                    return SendMobileData(ReadDataSet(arg("ds")));
                case "SaveMobileRecord":
                    return SaveMobileRecord(ReadDataSet(arg("ds")));
                case "DownloadMobileData":
                    return DownloadMobileData(arg("userName")?.InnerText, arg("password")?.InnerText);
                case "ValidateUser":
                    return ValidateUser(arg("userName")?.InnerText, arg("password")?.InnerText);
                default:
                    throw new InvalidOperationException("Unknown method " + call.LocalName);
            }
        }

        private static DataSet ReadDataSet(XmlElement element)
        {
            var ds = new DataSet();
            var parts = element.ChildNodes.OfType<XmlElement>().ToList();
            ds.ReadXmlSchema(new XmlNodeReader(parts.First(e => e.LocalName == "schema")));
            ds.ReadXml(new XmlNodeReader(parts.First(e => e.LocalName == "diffgram")), XmlReadMode.DiffGram);
            return ds;
        }

        public string ValidateUser(string userName, string password)
        {
            var user = _store.Query("SELECT UserType FROM Users WHERE UserName = @p0 AND Password = @p1", userName ?? "", password ?? "");
            return user.Rows.Count == 0 ? "" : Convert.ToString(user.Rows[0][0]);
        }

        // Applies the rows of every table but UserLog: D deletes, U updates the columns present (or adds the row), A adds it
        // (always with a new key when newRecords). Returns the keys of the added rows.
        private List<object> Apply(DataSet ds, bool newRecords)
        {
            var keys = new List<object>();
            foreach (DataTable table in ds.Tables)
            {
                if (table.TableName == "UserLog")
                {
                    foreach (DataRow row in table.Rows)
                        _store.Insert("UserLog", new[] { "UserName", "MachineName", "LogDate", "Application" }
                            .Select(c => new KeyValuePair<string, object>(c, table.Columns.Contains(c) ? Convert.ToString(row[c]) : null)));
                    continue;
                }
                var name = table.TableName == "SalesCapture" ? "TblSalesCapture" : table.TableName;
                var known = _store.Columns(name);
                if (known.Count == 0)
                    throw new InvalidOperationException("Unknown table " + name);
                var key = name.StartsWith("Valuations") ? "JobID" : name.StartsWith("so_") || name.StartsWith("Tbl") ? name.Substring(3) + "ID" : name + "ID";
                var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(c => c != "_Record_Action" && c != key && known.Contains(c)).ToList();
                foreach (DataRow row in table.Rows)
                {
                    var action = newRecords ? "A" : Convert.ToString(row["_Record_Action"]);
                    var keyValue = table.Columns.Contains(key) && !newRecords ? row[key] : null;
                    if (action == "D")
                        _store.Execute("DELETE FROM [" + name + "] WHERE [" + key + "] = @p0", keyValue);
                    else if (action == "U" && (columns.Count == 0 || _store.Execute("UPDATE [" + name + "] SET " + string.Join(", ", columns.Select((c, i) => "[" + c + "] = @p" + i)) +
                                                             " WHERE [" + key + "] = @p" + columns.Count, columns.Select(c => row[c]).Concat(new[] { keyValue }).ToArray()) > 0))
                        continue;
                    else if (action == "A" || action == "U")
                    {
                        if (keyValue == null || keyValue == DBNull.Value || Convert.ToString(keyValue) == "")
                            keyValue = _store.Query("SELECT IFNULL(MAX(CAST([" + key + "] AS INTEGER)), 0) + 1 FROM [" + name + "]").Rows[0][0];
                        _store.Insert(name, new[] { new KeyValuePair<string, object>(key, keyValue) }.Concat(columns.Select(c => new KeyValuePair<string, object>(c, row[c]))));
                        keys.Add(keyValue);
                    }
                }
            }
            return keys;
        }

        public string SendMobileData(DataSet ds)
        {
            Apply(ds, false);
            return "OK: " + ds.Tables.Cast<DataTable>().Where(t => t.TableName != "UserLog").Sum(t => t.Rows.Count) + " row(s) applied";
        }

        public DataSet SaveMobileRecord(DataSet ds)
        {
            var result = new DataSet("SaveMobileRecordResult");
            result.Tables.Add("Result").Columns.Add("NewKey");
            foreach (var key in Apply(ds, true))
                result.Tables[0].Rows.Add(Convert.ToString(key));
            return result;
        }

        public DataSet DownloadMobileData(string userName, string password)
        {
            var userType = ValidateUser(userName, password);
            if (userType == "")
                throw new UnauthorizedAccessException("The user name or password is not valid");
            var user = _store.Query("SELECT UserName, UserType, ValuerID FROM Users WHERE UserName = @p0", userName);
            var jobFilter = userType == "IsValuer" ? " WHERE JobID IN (SELECT JobID FROM Jobs WHERE ValuerID = " + Convert.ToInt64(user.Rows[0]["ValuerID"]) + ")" : "";
            var ds = new DataSet("MobileData");
            foreach (var name in _store.Tables().Where(t => t != "UserLog"))
            {
                var table = name == "Users" ? user : _store.Query("SELECT * FROM [" + name + "]" + (_store.Columns(name).Contains("JobID") ? jobFilter : ""));
                table.TableName = name;
                ds.Tables.Add(table);
            }
            return ds;
        }
    }
}
