/*
 * Imitates an Aras Innovator server over HTTP, holding its items in one XML document that every
 * request reads and changes under one lock.
 */
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace StubHosts
{
    // Stand-in for Aras Innovator, a PLM server that does not run here. It loads AML items from a data file and answers
    // POSTs to .../Server/InnovatorServer.aspx, for the login and MD5 password of a User item of that file and its
    // database: AML get (by type, id and property values, paged), edit and add; LogOff. Answers are SOAP result items or a fault.
    public class ArasServer : StubServer
    {
        private XmlDocument _xmlData;
        private object _oLocker = new object();

        public ArasServer(int iPort, string sDataFile) : base(iPort)
        {
            _xmlData = new XmlDocument();
            _xmlData.Load(sDataFile);
        }

        // The item as held; what is changed on it is what Aras holds.
        public XmlElement GetItem(string sId)
        {
            return (XmlElement)_xmlData.DocumentElement.SelectSingleNode("Item[@id='" + sId + "']");
        }

        protected override string Answer(HttpListenerRequest request, string sBody)
        {
            if (!request.Url.AbsolutePath.EndsWith("/Server/InnovatorServer.aspx", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Not an Innovator server path: " + request.Url.AbsolutePath);
            }

            StringBuilder sbResult = new StringBuilder("<Result>");
            lock (_oLocker)
            {
                bool bIsLoggedIn = string.Equals(request.Headers["DATABASE"], _xmlData.DocumentElement.GetAttribute("database")) &&
                                   selectItems("User").Any(user => string.Equals(property(user, "login_name"), request.Headers["AUTHUSER"]) &&
                                                                   string.Equals(property(user, "password"), request.Headers["AUTHPASSWORD"]));
                if (!bIsLoggedIn)
                {
                    return fault("SOAP-ENV:Server.Authentication", "Authentication failed for " + request.Headers["AUTHUSER"]);
                }

                if (!string.Equals(request.Headers["SOAPACTION"], "LogOff"))
                {
                    XmlDocument xmlRequest = new XmlDocument();
                    xmlRequest.LoadXml(sBody);
                    foreach (XmlElement requestItem in xmlRequest.DocumentElement.SelectNodes("Item"))
                    {
                        string sFault = apply(requestItem, sbResult);
                        if (sFault != null)
                        {
                            return fault("SOAP-ENV:Server", sFault);
                        }
                    }
                }
            }

            return envelope(sbResult.Append("</Result>").ToString());
        }

        // Applies one request item, adding what it answers to the result; a fault's text when it cannot.
        private string apply(XmlElement requestItem, StringBuilder sbResult)
        {
            string sType = requestItem.GetAttribute("type");
            string sId = requestItem.GetAttribute("id");
            XmlElement[] arrProperties = requestItem.ChildNodes.OfType<XmlElement>().ToArray();

            switch (requestItem.GetAttribute("action"))
            {
                case "get":
                    bool bIsPaged = requestItem.HasAttribute("pagesize");
                    int iPageSize = bIsPaged ? int.Parse(requestItem.GetAttribute("pagesize")) : int.MaxValue;
                    int iSkip = bIsPaged && requestItem.HasAttribute("page") ? (int.Parse(requestItem.GetAttribute("page")) - 1) * iPageSize : 0;
                    // A get that matches nothing gives an empty Result here, whereas Aras answers
                    // it with a fault saying that no items of the type were found.
                    foreach (XmlElement item in selectItems(sType)
                        .Where(item => sId.Length == 0 || sId == item.GetAttribute("id"))
                        .Where(item => arrProperties.All(p => property(item, p.Name) == p.InnerText))
                        .Skip(iSkip).Take(iPageSize))
                    {
                        sbResult.Append(item.OuterXml);
                    }
                    return null;
                case "edit":
                    XmlElement editedItem = selectItems(sType).FirstOrDefault(item => sId == item.GetAttribute("id"));
                    if (editedItem == null)
                    {
                        return "No " + sType + " item with id " + sId;
                    }
                    setProperties(editedItem, arrProperties);
                    sbResult.Append(editedItem.OuterXml);
                    return null;
                case "add":
                    // The new item gets only its type, id and the sent properties, while Aras also
                    // fills system properties such as created_on and created_by_id.
                    XmlElement newItem = _xmlData.CreateElement("Item");
                    newItem.SetAttribute("type", sType);
                    newItem.SetAttribute("id", sId.Length > 0 ? sId : Guid.NewGuid().ToString("N").ToUpperInvariant());
                    setProperties(newItem, arrProperties);
                    _xmlData.DocumentElement.AppendChild(newItem);
                    sbResult.Append(newItem.OuterXml);
                    return null;
                default:
                    return "Unknown action '" + requestItem.GetAttribute("action") + "'";
            }
        }

        private XmlElement[] selectItems(string sType)
        {
            return _xmlData.DocumentElement.SelectNodes("Item").OfType<XmlElement>().Where(item => item.GetAttribute("type") == sType).ToArray();
        }

        private void setProperties(XmlElement item, XmlElement[] arrProperties)
        {
            foreach (XmlElement requestProperty in arrProperties)
            {
                XmlElement itemProperty = (XmlElement)item.SelectSingleNode(requestProperty.Name) ?? (XmlElement)item.AppendChild(_xmlData.CreateElement(requestProperty.Name));
                itemProperty.InnerText = requestProperty.InnerText;
            }
        }

        private static string property(XmlElement item, string sName)
        {
            return item.SelectSingleNode(sName)?.InnerText ?? string.Empty;
        }

        private static string fault(string sCode, string sText)
        {
            return envelope("<SOAP-ENV:Fault><faultcode>" + sCode + "</faultcode><faultstring>" + SecurityElement.Escape(sText) + "</faultstring></SOAP-ENV:Fault>");
        }

        private static string envelope(string sBody)
        {
            return "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>" + sBody + "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
        }
    }
}
