/*
 * Rewrites stored grid view layouts so the binary-serialized objects inside them refer to the
 * renamed WinForms controls assembly and namespace. ExecuteCore reads every matching GridView row
 * and decompresses its layout XML. It sends the UserFormatConditions and OriginalLayout properties
 * through a deserialize-and-serialize round trip that uses GridViewDeserializationBinder, then
 * compresses the XML and writes it back row by row. Subclasses supply the connection, the
 * parameter prefix, how the layout parameter is added and whether an explicit commit follows each
 * update.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Deployment.Database.Execution.ZeusToHercules
{
    public abstract class UpdateGridViewsDirective : DatabaseDirective
    {
        /// <summary>
        /// Marks the start of each rewritten property's text; it is cut off before base64 decoding
        /// and put back afterwards, so each matched property's text must be at least this long or
        /// Substring throws.
        /// </summary>
        private const string Base64Value = "~Xtra#Base64";

        private const string GridViewSelectSQL = "Select GridViewId,Layout from GridView where StaffId is not null and (RenderType is null or RenderType = 'Grid')";
        private const string GridviewUpdateSQL = "Update GridView Set Layout = {0}LayoutValue where GridViewId = {1}";
        private const string CommitSQL = "commit";
        private const string OriginalLayoutXPath = "//property[@name='OriginalLayout']";
        private const string UserFormatConditionsXPath = "//property[@name='UserFormatConditions']";
        /// <summary>
        /// The parameter added by AddLayoutParameterToCommand needs this name to match the
        /// LayoutValue placeholder in GridviewUpdateSQL.
        /// </summary>
        protected const string ParameterName = "LayoutValue";

        protected abstract DbConnection GetDbConnection();
        protected abstract String ParameterPrefix
        {
            get;
        }
        /// <summary>
        /// When true, a separate "commit" statement runs after each row's update, so rows are
        /// committed one at a time.
        /// </summary>
        protected abstract bool CommitRequired
        {
            get;
        }
        /// <summary>
        /// Called before CommandText is set; it must attach layoutStr, the compressed XML, to
        /// updateCmd.
        /// </summary>
        protected abstract void AddLayoutParameterToCommand(DbCommand updateCmd, string layoutStr);

        protected override int ExecuteCore()
        {
            if (String.IsNullOrEmpty(ConnectionString))
                throw new DatabaseDirectiveException("UpdateGridViewDirective failed: ConnectionString is empty!");

            DbConnection conn = GetDbConnection();
            conn.Open();
            try
            {
                DbCommand selectCmd = conn.CreateCommand();
                selectCmd.CommandText = GridViewSelectSQL;
                DbDataReader dataReader = selectCmd.ExecuteReader();

                int gridviewId;
                string layout;
                // All rows are buffered and the reader is closed before any update runs on the
                // same connection; a repeated id makes Add throw, and a NULL Layout makes the
                // string cast throw.
                Dictionary<int, string> gridviewsToProcess = new Dictionary<int, string>();
                while (dataReader.Read())
                {
                    gridviewId = Convert.ToInt32(dataReader[0]);
                    layout = (string)dataReader[1];
                    gridviewsToProcess.Add(gridviewId, layout);
                }
                dataReader.Close();

                foreach (KeyValuePair<int, string> gridview in gridviewsToProcess)
                {
                    gridviewId = gridview.Key;
                    layout = StringUtility.DecompressText(gridview.Value);

                    XmlDocument layoutDoc = new XmlDocument();
                    // Whitespace is preserved so the parts of the layout left untouched are
                    // written back as they were read.
                    layoutDoc.PreserveWhitespace = true;
                    layoutDoc.LoadXml(layout);

                    UpdateUserFormatConditions(layoutDoc);
                    UpdateOriginalLayout(layoutDoc);

                    layout = StringUtility.CompressText(layoutDoc.InnerXml);

                    DbCommand updateCmd = conn.CreateCommand();
                    AddLayoutParameterToCommand(updateCmd, layout);
                    updateCmd.CommandText = String.Format(GridviewUpdateSQL, ParameterPrefix, gridviewId);
                    int result = updateCmd.ExecuteNonQuery();

                    if (CommitRequired)
                    {
                        // The parameters are cleared so the commit statement runs without the
                        // update's layout parameter.
                        updateCmd.Parameters.Clear();
                        updateCmd.CommandText = CommitSQL;
                        updateCmd.ExecuteNonQuery();
                    }
                    Log.Info(String.Format("Update GridView: Id = {0} ResultCode = {1}", gridviewId, result));
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining rows and is wrapped; rows already written are
                // not revisited, and finally still closes the connection.
                throw new DatabaseDirectiveException("UpdateGridViewDirective failed!", ex);
            }
            finally
            {
                conn.Close();
            }
            // Returns 0 whatever the number of rows processed.
            return 0;
        }

        private void UpdateOriginalLayout(XmlDocument layout)
        {
            XmlNodeList propertyNodes = layout.SelectNodes(OriginalLayoutXPath);

            foreach (XmlNode propertyNode in propertyNodes)
            {
                // The marker is stripped before decoding and put back below, whether or not the
                // payload changed.
                var layoutEncodedStr = propertyNode.InnerText.Substring(Base64Value.Length);
                var changedStr = ChangeOriginalLayoutNamespace(layoutEncodedStr);
                if (layoutEncodedStr == changedStr) Utility.Common.Logging.Log.Info("Original Layout string not changed");
                else Utility.Common.Logging.Log.Info("Original Layout string changed");

                propertyNode.InnerText = Base64Value + changedStr;
            }
        }

        private void UpdateUserFormatConditions(XmlDocument layout)
        {
            XmlNodeList propertyNodes = layout.SelectNodes(UserFormatConditionsXPath);

            foreach (XmlNode propertyNode in propertyNodes)
            {
                var layoutEncodedStr = propertyNode.InnerText.Substring(Base64Value.Length);
                var changedStr = ChangeUserFormatConditionsNamespace(layoutEncodedStr);
                if (layoutEncodedStr == changedStr) Utility.Common.Logging.Log.Info("User Format string not changed");
                else Utility.Common.Logging.Log.Info("User Format string changed");

                propertyNode.InnerText = Base64Value + changedStr;
            }
        }

        /// <summary>
        /// Decodes the payload to a MemoryStream whose bytes are UTF-8 text: a prefix, then XML
        /// from the first "&lt;". The XML's own UserFormatConditions are rewritten, and prefix plus
        /// XML are serialized again as a new MemoryStream. For example, "abc&lt;x/&gt;" splits into
        /// "abc" and "&lt;x/&gt;", and "abc" is rejoined before the rewritten XML. An empty stream
        /// returns the input unchanged.
        /// </summary>
        private string ChangeOriginalLayoutNamespace(string originalLayoutEncodedStr)
        {
            byte[] data = Convert.FromBase64String(originalLayoutEncodedStr);
            BinaryFormatter bf = new BinaryFormatter();
            bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
            bf.Binder = new GridViewDeserializationBinder();
            using (MemoryStream originalLayoutStream = new MemoryStream(data))
            {
                MemoryStream originalLayoutCore = (MemoryStream)bf.Deserialize(originalLayoutStream);

                if (originalLayoutCore.Length > 0)
                {
                    string s = Encoding.UTF8.GetString(originalLayoutCore.ToArray());
                    int indexOfStart = s.IndexOf("<");
                    string prefix = s.Substring(0, indexOfStart);
                    s = s.Remove(0, indexOfStart);
                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    // Any failure while parsing, rewriting or serializing is logged and leaves
                    // this property as stored, because the original base64 text is returned.
                    try
                    {
                        doc.LoadXml(s);
                        UpdateUserFormatConditions(doc);
                        s = doc.InnerXml;
                        Byte[] bytes = Encoding.UTF8.GetBytes(prefix + s);
                        originalLayoutCore = new MemoryStream(bytes);
                        BinaryFormatter binaryformatter = new BinaryFormatter();
                        binaryformatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
                        using (MemoryStream stream = new MemoryStream())
                        {
                            binaryformatter.Serialize(stream, originalLayoutCore);
                            string serializedString = Convert.ToBase64String(stream.ToArray());
                            Utility.Common.Logging.Log.Info("Serialized originalLayoutStream");
                            return serializedString;
                        }
                    }
                    catch (Exception exception)
                    {
                        Utility.Common.Logging.Log.Error(exception);
                        return originalLayoutEncodedStr;
                    }
                }
            }
            return originalLayoutEncodedStr;
        }

        /// <summary>
        /// The payload must deserialize to an ArrayList or the cast throws. Nothing here catches
        /// failures, so an error aborts the directive unless it arises inside
        /// ChangeOriginalLayoutNamespace's try block.
        /// </summary>
        private string ChangeUserFormatConditionsNamespace(string encodedStr)
        {
            string res;
            byte[] data = Convert.FromBase64String(encodedStr);
            BinaryFormatter bf = new BinaryFormatter();
            bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
            bf.Binder = new GridViewDeserializationBinder();
            using (MemoryStream formatConditionsStream = new MemoryStream(data))
            {
                System.Collections.ArrayList formatConditionsCore = (System.Collections.ArrayList)bf.Deserialize(formatConditionsStream);

                BinaryFormatter binaryformatter = new BinaryFormatter();
                binaryformatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
                using (MemoryStream stream = new MemoryStream())
                {
                    // The items were bound by GridViewDeserializationBinder, so writing them back
                    // records the assembly and type names of the types they were bound to; this
                    // round trip is what changes the stored namespace.
                    binaryformatter.Serialize(stream, formatConditionsCore);

                    res = Convert.ToBase64String(stream.ToArray());
                    Utility.Common.Logging.Log.Info("Serialized userFormatConditions");
                }
            }
            return res;
        }
    }
}
