/*
 * Rewrites stored paths inside the session files (.ssn and .tum) in the installation's
 * Data\SessionFiles folder so that they point into the installation directory given to the
 * constructor. doIt walks the folder and hands each session file to searchReplace. searchReplace
 * loads the file as XML, edits the path elements and saves the file only if any element changed.
 * It returns an error message or an empty string. The shared bSame flag stops the walk once a file
 * is found that already points into the installation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

namespace setTemplateDir
{
    public class chgDir
    {
        /// <summary>
        /// The installation root is joined directly to "Data\\...", so it must end with a path
        /// separator.
        /// </summary>
        private string sBMDSHome = null;
        /// <summary>
        /// Set by searchReplace when it finds a path that already contains the installation root.
        /// The field is never reset, so it also carries over into later doIt calls.
        /// </summary>
        private bool   bSame     = false;

        public chgDir(string sBMDS)
        { sBMDSHome = sBMDS; }

        /// <summary>
        /// Returns only the non-empty messages from searchReplace, which are load or save errors. A
        /// null, empty or missing root gives an empty list. After bSame is set, the next .ssn or
        /// .tum file ends the scan.
        /// </summary>
        public List<string> doIt()
        {
            List<string> aReturn = new List<string>();
            StringBuilder sb = new StringBuilder("");
            string[] aFiles;
            
            if(!string.IsNullOrEmpty(sBMDSHome) && Directory.Exists(sBMDSHome + "Data\\SessionFiles") )
            {
                aFiles = Directory.GetFiles(sBMDSHome + "Data\\SessionFiles");
                foreach(string sFile in aFiles)
                {
                    // The extension test ignores case, so ".SSN" also matches.
                    if(sFile.ToLower().EndsWith(".ssn") || sFile.ToLower().EndsWith(".tum") )
                    {
                        if(!bSame)
                        {
                            sb.Remove(0, sb.Length);
                            sb.Append(searchReplace(sFile));
                            if(sb.Length > 0)
                            { aReturn.Add(sb.ToString()); }
                        }
                        else
                        { return aReturn; }
                    }
                }
            }
            return aReturn;
        }

        /// <summary>
        /// Returns "" when the file was rewritten, needed no change or does not exist, and the
        /// exception message otherwise.
        /// </summary>
        private string searchReplace(string sFile)
        {
            string sReturn = "";
            
            if(File.Exists(sFile))
            {
                StringBuilder sbTemp = new StringBuilder(""), sbSearch = new StringBuilder("");
#region Open ssn file
                XmlDocument xmlSSd = new XmlDocument();
                XmlReaderSettings xmlSet = new XmlReaderSettings();
                xmlSet.Reset();                    
                // A DTD is parsed, but with a null resolver no external entity or DTD is fetched.
                xmlSet.DtdProcessing = DtdProcessing.Parse;
                xmlSet.XmlResolver = null;
                // Comments, processing instructions and whitespace are dropped on load, so a
                // rewritten file no longer has them.
                xmlSet.IgnoreComments = true;
                xmlSet.IgnoreProcessingInstructions = true;
                xmlSet.IgnoreWhitespace = true;
                XmlReader xmlRead = null;
                // Counts only element edits; the OutFile change on a .tum root does not count, so
                // on its own it is not saved.
                int iChanged = 0;
#endregion
                try
                {
                    // An open, load or parse failure returns the exception message, and the finally
                    // block still closes the reader.
                    xmlRead = XmlReader.Create(sFile, xmlSet);
                    xmlSSd.Load(xmlRead);
                    System.Xml.XPath.XPathNavigator nav = xmlSSd.CreateNavigator();
                    System.Xml.XPath.XPathNodeIterator iter = null;
                    XmlElement xmlEl = null;

                    //.............  Point the output file into the installation  .............
                    if(sFile.ToLower().EndsWith(".tum"))
                    {
                        xmlEl = xmlSSd.DocumentElement;
                        if(xmlEl.HasAttributes && xmlEl.HasAttribute("OutFile"))
                        {
                            sbSearch.Clear();
                            sbSearch.Append(xmlEl.GetAttribute("OutFile").ToLower());
                            // The comparison ignores case; any OutFile outside the root is
                            // replaced by the fixed multi_test.out path.
                            if(!sbSearch.ToString().Contains(sBMDSHome.ToLower()))
                            { xmlEl.SetAttribute("OutFile", sBMDSHome + "Data\\multi_test.out"); }
                        }
                        iter = nav.Select("/BMDSTumorSession/BMDSTumorModel");
                    }
                    else
                        iter = nav.Select("/BMDSDataSession/BMDSDataModel");
                   
                    // Count is read from a clone, so calling MoveNext inside the loop still visits
                    // each model once.
                    for(int i=0; i < iter.Count; i++)
                    {
                        iter.MoveNext();
                        System.Xml.XPath.XPathNavigator nS     = iter.Current;
                        System.Xml.XPath.XPathNodeIterator nI2 = nS.SelectDescendants(System.Xml.XPath.XPathNodeType.Element, false);
                        while(nI2.MoveNext())
                        {
                            System.Xml.XPath.XPathNavigator nT = nI2.Current;
                            if(nT.Name == "DataPath" || 
                               nT.Name == "Setting"  ||
                               nT.Name == "datFullCol" ||
                               nT.Name == "optFullCol"
                              )
                            {
                                sbSearch.Clear();
                                sbSearch.Append(nT.Value.ToLower());
                                // A match on any one element counts as the whole file being in
                                // place. It returns before the save below, so edits already made
                                // in this file are discarded.
                                if(sbSearch.ToString().Contains(sBMDSHome.ToLower()))
                                {
                                  // No change needed because it is already in the correct place.
                                  bSame = true;
                                  return "";
                                }
                                else
                                {
                                    sbTemp.Clear();
                                    sbTemp.Append(sBMDSHome + "Data\\");
                                    sbSearch.Clear();
                                    // Only the file name is kept. For example, with root "C:\\B\\"
                                    // and the value "D:\\old\\x.dax", a DataPath element becomes
                                    // "C:\\B\\Data\\x.dax".
                                    sbSearch.Append(Path.GetFileName(nT.Value));
                                    if(nT.Name == "DataPath" || nT.Name == "datFullCol")
                                    {
                                        sbTemp.Append(sbSearch);
                                        nT.SetValue(sbTemp.ToString());
                                    }
                                    else
                                    {
                                        sbTemp.Append("OptionFiles\\" + sbSearch.ToString());
                                        nT.SetValue(sbTemp.ToString());
                                    }
                                    iChanged++;
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                { return ex.Message; }
                finally
                { if(xmlRead != null) xmlRead.Close(); }

                //.............  Write back changes if we made any  ............
                if(iChanged > 0)
                {
                    try
                    {
                        xmlSSd.PreserveWhitespace = true;
                        // Overwrites the source file in place, indented with one tab per level. A
                        // null encoding means the writer's default, UTF-8.
                        XmlTextWriter xmlTextWrite = new XmlTextWriter(sFile, null);
                        xmlTextWrite.Formatting     = System.Xml.Formatting.Indented;
                        xmlTextWrite.Indentation    = 1;
                        xmlTextWrite.IndentChar     = '\t';
                        xmlSSd.Save(xmlTextWrite);
                        xmlTextWrite.Close();
                    }
                    catch(Exception e)
                    { sReturn = e.Message; }
                }
            }
            return sReturn;
        }
    }
}
