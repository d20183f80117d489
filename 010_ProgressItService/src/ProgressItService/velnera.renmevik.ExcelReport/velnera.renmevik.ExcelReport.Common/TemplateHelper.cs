/*
 * Reads and rewrites the XML report templates that describe workbook sheets and their tables, and
 * converts between Excel cell references, column letters and 1-based column indexes. Lookups walk
 * the XML tree recursively: GetElement gathers every element of a given name,
 * GetElementByAttributeValue returns the first element whose attribute matches, and GetElements
 * narrows the gathered elements by sets of attribute values. The file-level methods load a
 * document with XmlResolver set to null, change it and save it back. CopySheetsToNewXml keeps only
 * the listed Sheet elements in a copy, RemoveSheetsFromXml deletes the listed ones in place, and
 * CopyElementsToTargetFile imports matched elements from one file under a parent element of
 * another. The class holds no state apart from its logger, and most file methods log failures and
 * report them as false instead of throwing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace velnera.renmevik.ExcelReport.Common
{
    /// <summary>
    /// 模板辅助类，用于模板相关的 delegate
    /// </summary>
    public class TemplateHelper
    {
        /// <summary>
        /// 表格
        /// </summary>
        public const string Table = "Table";
        /// <summary>
        /// 表单
        /// </summary>
        public const string Sheet = "Sheet";
        /// <summary>
        /// 表单元素集合
        /// </summary>
        public const string Sheets = "Sheets";
        /// <summary>
        /// Attribute names read from a Table element: location is the table's starting cell such as
        /// "C3", source gives the table its name, fields is a comma-separated label list, and
        /// direction chooses what the cells after the first label hold.
        /// </summary>
        public const string TableLocation = "location";
        public const string TableSource = "source";
        public const string TableFields = "fields";
        public const string TableDirection = "direction";
        /// <summary>
        /// Attribute on Sheet elements that is compared with the sheet names passed to the copy and
        /// remove methods.
        /// </summary>
        public const string Name = "name";
        /// <summary>
        /// 交叉表
        /// </summary>
        public const string CrossTab = "crosstab";
        public const string TempData = "TempData";

        /// <summary>
        /// Shared by all static methods; the file operations log caught exceptions here instead of
        /// rethrowing, except GetElements, which logs and then rethrows.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(TemplateHelper));

        /// <summary>
        /// 根据单元格引用（如"D1"）分离出字母部分和数字部分
        /// </summary>
        /// <param name="cellReference">单元格引用</param>
        /// <returns>包含字母列名和行索引的Tuple</returns>
        public static Tuple<string, int> SplitExcelReference(string cellReference)
        {
            // 使用正则表达式匹配字母部分和数字部分
            var match = Regex.Match(cellReference, @"^([A-Za-z]+)(\d+)$");

            // The pattern is anchored at both ends, so "D1" or "ab12" match, but "$D$1", "D1:E2"
            // or " D1" with a leading space do not and end here.
            if (!match.Success)
            {
                throw new ArgumentException("无效的Excel单元格引用格式");
            }

            // The digit group always parses unless it exceeds the int range, in which case
            // TryParse leaves row at 0; leading zeros are dropped, so "D007" gives row 7.
            int.TryParse(match.Groups[2].Value, out var row);

            // Letters keep their original case, so "d12" gives ("d", 12); GetExcelColumnIndex
            // upper-cases them later.
            return new Tuple<string, int>(match.Groups[1].Value, row);
        }

        /// <summary>
        /// 根据属性查找元素，Element不必是属性的直接父元素即可查找到
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="elementName"></param>
        /// <param name="attributeName"></param>
        /// <param name="attributeValue"></param>
        /// <returns></returns>
        public static XmlElement GetElementByAttributeValue(
          string filePath,
          string elementName,
          string attributeName,
          string attributeValue)
        {
            // A missing or empty path yields null rather than an exception, so callers such as
            // TemplateSheetMatrix simply find no match; malformed XML still throws from Load.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // With XmlResolver set to null, DTDs and external entities referenced by the
                // template are not fetched during Load.
                var xmlDocument = new XmlDocument
                {
                    XmlResolver = null
                };
                xmlDocument.Load(filePath);
                // The search starts at the root, so the root element itself can be the match.
                return GetElementByAttributeValue(xmlDocument.DocumentElement, elementName, attributeName, attributeValue);
            }
            return null;
        }

        /// <summary>
        /// 根据属性查找元素，Element不必是属性的直接父元素即可查找到
        /// </summary>
        /// <param name="element"></param>
        /// <param name="elementName"></param>
        /// <param name="attributeName"></param>
        /// <param name="attributeValue"></param>
        /// <returns></returns>
        public static XmlElement GetElementByAttributeValue(
          XmlElement element,
          string elementName,
          string attributeName,
          string attributeValue)
        {
            if (element == null)
            {
                return null;
            }
            // Depth-first and pre-order: the current element is tested before its children, so the
            // first match in document order wins. The name comparison is ordinal and
            // case-sensitive, an element with no attributes never matches, and a null
            // attributeValue never matches.
            if (element.Name.Equals(elementName) && element.Attributes.Count > 0 && element.GetAttribute(attributeName).Equals(attributeValue))
            {
                return element;
            }
            foreach (XmlNode xmlNode in element.ChildNodes)
            {
                // Text, comment and other non-element children become null through the as cast and
                // return null from the guard above, so only elements are descended into.
                var elementByAttributeValue = GetElementByAttributeValue(xmlNode as XmlElement, elementName, attributeName, attributeValue);
                if (elementByAttributeValue != null)
                {
                    return elementByAttributeValue;
                }
            }
            return null;
        }

        /// <summary>
        /// 生成 Excel 的列名
        /// </summary>
        /// <returns>Excel列名，例如A, B, C, ..., Z, AA, AB, ...</returns>
        /// <param name="columnIndex">列索引，从1开始</param>
        public static string GetExcelColumnName(int columnIndex)
        {
            // Indexes are 1-based, so 0 or any negative value is rejected.
            if (columnIndex < 1)
            {
                throw new ArgumentOutOfRangeException("columnIndex", "索引必须大于等于1");
            }

            string columnName = "";

            while (columnIndex > 0)
            {
                // Subtracting 1 before each step turns the index into bijective base 26, which has
                // no zero digit. For 28, 27 % 26 = 1 gives 'B' and 27 / 26 = 1 remains; then 0 %
                // 26 = 0 gives 'A' and 0 remains, producing "AB".
                int modulo = (columnIndex - 1) % 26;
                // Each new letter is prepended because the remainder yields the rightmost letter
                // first.
                columnName = Convert.ToChar('A' + modulo) + columnName;
                // For 26 this leaves 25 / 26 = 0 after emitting 'Z', so 26 maps to "Z" rather than
                // "AZ".
                columnIndex = (columnIndex - 1) / 26;
            }

            return columnName;
        }

        /// <summary>
        /// 根据Excel列名计算列索引 (从1开始)
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static int GetExcelColumnIndex(string columnName)
        {

            // Null and empty input both throw ArgumentNullException.
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException("columnName");
            }

            // Lowercase input is accepted by upper-casing it first; the check below then rejects
            // digits, '$' and any other character.
            columnName = columnName.ToUpper();
            int columnIndex = 0;
            for (int i = 0; i < columnName.Length; i++)
            {
                char c = columnName[i];

                // 确保只处理A-Z的字母
                if (c < 'A' || c > 'Z')
                {
                    throw new ArgumentException("列名只能包含A-Z的字母", "columnName");
                }

                // Inverse of GetExcelColumnName: each letter counts from 1 to 26, so "AB" gives
                // 0*26+1 = 1, then 1*26+2 = 28.
                columnIndex = columnIndex * 26 + (c - 'A' + 1);
            }

            return columnIndex;
        }
        /// <summary>
        /// 拷贝特定的工作表到新的xml文件
        /// 主要使用于用户导出和回执单导出
        /// </summary>
        /// <param name="targetSheets">需要保留的目标工作表，其余工作表配置将从Sheets元素下移除</param>
        /// <param name="xmlPath"></param>
        /// <param name="outPutPath"></param>
        /// <param name="updateTemplateExcelPath"></param>
        /// <param name="templateXlsx"></param>
        /// <param name="schemaName"></param>
        /// <param name="exist"></param>
        /// <returns></returns>
        public static bool CopySheetsToNewXml(List<string> targetSheets, string xmlPath, string outPutPath,
          string updateTemplateExcelPath, out string templateXlsx, out string schemaName, out bool exist)
        {
            // The out values are set first so they have a value on every return path, including
            // the caught-exception path; exist stays true unless the pruning step below runs.
            templateXlsx = null;
            schemaName = null;
            exist = true;
            // Only xmlPath is checked up front; an empty outPutPath fails inside the try and comes
            // back as false.
            if (string.IsNullOrEmpty(xmlPath))
            {
                throw new ArgumentException(xmlPath);
            }
            try
            {
                //覆盖保存
                File.WriteAllText(outPutPath, File.ReadAllText(xmlPath));
                // The source file has already been copied over outPutPath, and every later edit
                // happens on that copy; if a later step fails, the plain copy remains on disk and
                // false is returned.
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(outPutPath);
                // Takes the first attribute named template anywhere in the document, in document
                // order, whatever element carries it.
                var xmlNode = xmlDocument.SelectSingleNode("//@template");
                if (xmlNode != null)
                {
                    // templateXlsx is resolved against OtherUtils.InstallPath before any
                    // replacement, so it points to the workbook named in the source XML;
                    // Path.Combine returns the attribute value unchanged when it is already a
                    // rooted path. With no template attribute, templateXlsx stays null.
                    templateXlsx = Path.Combine(OtherUtils.InstallPath, xmlNode.Value ?? string.Empty);
                    if (!string.IsNullOrEmpty(updateTemplateExcelPath))//如果传入需要修改的文件名，将设置回执单的文件名
                    {
                        // Only the saved copy gets the new workbook name; the returned
                        // templateXlsx is unaffected.
                        xmlNode.Value = updateTemplateExcelPath;
                    }
                }
                // The first name attribute in document order, on whatever element carries it,
                // becomes schemaName, or an empty string when there is none.
                schemaName = xmlDocument.SelectSingleNode("//@name")?.Value ?? string.Empty;

                //移除多余的工作表.
                if (targetSheets?.Count > 0)
                {
                    // A null or empty targetSheets skips pruning entirely, so every sheet is kept
                    // and exist stays true.
                    var sheets = new List<XmlElement>();
                    GetElement(xmlDocument, Sheet, sheets);
                    if (sheets.Count > 0)
                    {
                        var cnt = 0;
                        // Collects, per parent node, the sheets to drop; removal happens only
                        // after every sheet has been checked.
                        var kvs = new Dictionary<XmlNode, List<XmlElement>>();
                        foreach (var sheet in sheets)
                        {
                            // A sheet is dropped when its name attribute is not in targetSheets;
                            // names are compared exactly and case-sensitively.
                            if (!targetSheets.Contains(sheet.GetAttribute(Name)))
                            {
                                var parent = sheet.ParentNode ?? xmlDocument;
                                if (kvs.ContainsKey(parent))
                                {
                                    kvs[parent].Add(sheet);
                                }
                                else
                                {
                                    kvs.Add(parent, new List<XmlElement>() { sheet });
                                }
                                cnt++;
                            }
                        }

                        // exist is false only when every Sheet was dropped. For sheets A and B
                        // with a target list of ["C"], cnt = 2 equals the count, so exist = false,
                        // yet the file is still saved and true is returned.
                        exist = cnt != sheets.Count;
                        if (kvs.Count > 0)
                        {
                            foreach (var kv in kvs)
                            {
                                foreach (var e in kv.Value)
                                {
                                    // RemoveChild is called on each sheet's recorded parent, which
                                    // works for Sheet elements at any depth, not only direct
                                    // children of Sheets.
                                    kv.Key.RemoveChild(e);
                                }
                            }
                        }

                    }
                }

                //保存
                xmlDocument.Save(outPutPath);
                // true means the copy was written and saved, not that any sheet matched; exist
                // tells whether any sheet is left.
                return true;
            }
            catch (Exception e)
            {
                // Any I/O or XML error is logged and swallowed; callers see only the false return.
                Log.Error(e);
            }
            return false;
        }

        /// <summary>
        /// 自定义Xml移除无用的工作表元素
        /// </summary>
        /// <param name="targetSheets"></param>
        /// <param name="xmlPath"></param>
        /// <param name="templateXlsx"></param>
        /// <returns></returns>
        public static bool RemoveSheetsFromXml(List<string> targetSheets, string xmlPath, out string templateXlsx)
        {
            // Reset first so templateXlsx has a value on the false path too.
            templateXlsx = null;
            if (string.IsNullOrEmpty(xmlPath))
            {
                throw new ArgumentException(xmlPath);
            }
            try
            {
                // Unlike CopySheetsToNewXml, this edits xmlPath in place and removes the sheets
                // that are listed instead of keeping them.
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlPath);
                // Here templateXlsx is always set; with no template attribute it is InstallPath
                // itself, since combining with an empty string adds nothing.
                templateXlsx = Path.Combine(OtherUtils.InstallPath,
                  xmlDocument.SelectSingleNode("//@template")?.Value ?? string.Empty);

                //移除多余的工作表.
                var sheets = new List<XmlElement>();
                GetElement(xmlDocument, Sheet, sheets);
                if (sheets.Count > 0)
                {
                    var kvs = new Dictionary<XmlNode, List<XmlElement>>();
                    // Target names form the outer loop and sheets the inner one, so every Sheet
                    // with a listed name is collected, including several sheets that share one
                    // name.
                    foreach (var sheet in targetSheets)
                    {
                        foreach (var ele in sheets)
                        {
                            if (sheet.Equals(ele.GetAttribute(Name)))
                            {
                                var parent = ele.ParentNode ?? xmlDocument;
                                if (kvs.ContainsKey(parent))
                                {
                                    kvs[parent].Add(ele);
                                }
                                else
                                {
                                    kvs.Add(parent, new List<XmlElement>() { ele });
                                }
                            }
                        }
                    }

                    if (kvs.Count > 0)
                    {
                        foreach (var kv in kvs)
                        {
                            foreach (var e in kv.Value)
                            {
                                kv.Key.RemoveChild(e);
                            }
                        }
                    }
                }
                // The document is saved back even when nothing matched.
                xmlDocument.Save(xmlPath);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        /// <summary>
        /// 递归查找所有指定名称的元素
        /// </summary>
        /// <param name="element"></param>
        /// <param name="elementName"></param>
        /// <param name="finds"></param>
        public static void GetElement(XmlNode element, string elementName, List<XmlElement> finds)
        {
            // A null node just ends that branch, so a null start node is accepted.
            if (element == null)
            {
                return;
            }
            // The start node itself is tested, so a node whose own name matches is included;
            // passing an XmlDocument works because its name is "#document" and its children are
            // then searched.
            if (element.Name.Equals(elementName))
            {
                if (element is XmlElement xmlElement)
                {
                    // Results are appended to the caller's list without clearing it, so reusing
                    // one list accumulates matches from several searches.
                    finds.Add(xmlElement);
                }
            }

            // Children are visited even below a match, so an element nested inside another of the
            // same name is collected too, all in document order.
            foreach (XmlNode xmlNode in element.ChildNodes)
            {
                GetElement(xmlNode, elementName, finds);
            }

        }
        /// <summary>
        /// 查找指定文件中的配置元素，并插入到特定的文件的特定父元素下
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="elementType">拷贝的元素类型，比如Table or Sheet</param>
        /// <param name="elementNames"></param>
        /// <param name="targetParentElement"></param>
        /// <param name="targetFile">目标文件</param>
        /// <returns></returns>
        public static bool CopyElementsToTargetFile(string filePath, string elementType,
          List<Dictionary<string, string>> elementNames, string targetParentElement, string targetFile)
        {
            // Reads elements from filePath and writes them into targetFile; both paths, the
            // element name and at least one criteria set are required, and these checks throw
            // before the try.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException(filePath);
            }
            if (string.IsNullOrEmpty(targetFile))
            {
                throw new ArgumentException(targetFile);
            }
            if (string.IsNullOrEmpty(elementType))
            {
                throw new ArgumentException(elementType);
            }
            if (elementNames == null || elementNames.Count == 0)
            {
                throw new ArgumentException("elementNames");
            }
            try
            {
                // GetElements rethrows load and parse errors, which are caught here and turned
                // into false.
                var finds = GetElements(filePath, elementType, elementNames);
                return CopyElementsToTargetFile(finds, targetParentElement, targetFile);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return false;
        }

        /// <summary>
        /// 使用特定的元素集合，然后合并到来一个元素parent下
        /// </summary>
        /// <param name="finds"></param>
        /// <param name="targetParentElement"></param>
        /// <param name="targetFile"></param>
        /// <returns></returns>
        public static bool CopyElementsToTargetFile(List<XmlElement> finds, string targetParentElement, string targetFile)
        {
            try
            {
                // An empty finds list returns true without opening or saving targetFile; a null
                // list throws inside the try and yields false.
                if (finds.Count > 0)
                {
                    var targetXmlDoc = new XmlDocument
                    {
                        XmlResolver = null
                    };
                    targetXmlDoc.Load(targetFile);

                    var targetSheets = new List<XmlElement>();
                    // Only the first element named targetParentElement in document order receives
                    // the copies.
                    GetElement(targetXmlDoc, targetParentElement, targetSheets);
                    if (targetSheets.Count > 0)
                    {
                        var targetSheet = targetSheets.FirstOrDefault();
                        if (targetSheet != null)
                        {
                            // Nodes from another document cannot be appended directly, so each one
                            // is deep-copied and imported into targetXmlDoc before appending; the
                            // source elements are not modified.
                            foreach (var refSheet in finds)
                            {
                                // 克隆节点
                                var node = refSheet.CloneNode(true);
                                // 导入到当前Xml中 
                                node = targetXmlDoc.ImportNode(node, true);
                                targetSheet.AppendChild(node);
                            }
                        }
                    }
                    else
                    {
                        // When the target has no such parent element, the file is not saved and
                        // false is returned.
                        return false;
                    }
                    // Copies go after the existing children, so calling this twice with the same
                    // elements adds them twice.
                    targetXmlDoc.Save(targetFile);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return false;
        }

        /// <summary>
        /// 查找特定的元素
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="elementType"></param>
        /// <param name="elementNames"></param>
        /// <returns></returns>
        public static List<XmlElement> GetElements(string filePath, string elementType,
          List<Dictionary<string, string>> elementNames)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException(filePath);
            }
            if (string.IsNullOrEmpty(elementType))
            {
                throw new ArgumentException(elementType);
            }
            if (elementNames == null || elementNames.Count == 0)
            {
                throw new ArgumentException("elementNames");
            }
            try
            {
                var xmlDoc = new XmlDocument
                {
                    XmlResolver = null
                };
                xmlDoc.Load(filePath);
                return GetElements(xmlDoc, elementType, elementNames);
            }
            catch (Exception e)
            {
                // Unlike the copy methods, this logs and rethrows, leaving the caller to decide
                // how to handle the failure.
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// 查找特定的元素
        /// 
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="elementType"></param>
        /// <param name="elementNames"></param>
        /// <returns></returns>
        private static List<XmlElement> GetElements(XmlDocument xmlDoc, string elementType,
          List<Dictionary<string, string>> elementNames)
        {
            var finds = new List<XmlElement>();
            // Gathers every element of the given name first; each criteria dictionary then selects
            // from that list.
            GetElement(xmlDoc, elementType, finds);

            var retFinds = new List<XmlElement>();
            if (finds.Count > 0)
            {
                // Each dictionary yields at most one element, the first in document order whose
                // attributes equal all of its entries. Results follow the order of elementNames,
                // and one element can appear twice if two dictionaries match it. For [{name:"A"},
                // {name:"B"}] with sheets B and A in the file, the result is A then B.
                foreach (var elements in elementNames)
                {
                    foreach (var find in finds)
                    {
                        // Elements with no attributes are skipped; a dictionary with no entries
                        // matches the first element that has any attribute at all.
                        if (find != null && find.Attributes.Count > 0)
                        {
                            var match = true;
                            foreach (var element in elements)
                            {
                                // Values are compared exactly and case-sensitively, and the first
                                // mismatch ends the check for this element.
                                if (!find.GetAttribute(element.Key).Equals(element.Value))
                                {
                                    match = false;
                                    break;
                                }
                            }
                            if (match)
                            {
                                retFinds.Add(find);
                                break;
                            }
                        }
                    }
                }
            }

            return retFinds;
        }



        /// <summary>
        /// 表坐在的Sheet元素在模板文件里的Xml定义，由导出工具使用
        /// 
        /// </summary>
        /// <param name="xmlTemplatePath"></param>
        /// <param name="targetCopiedXmlFilePath">目标Xml文件路径</param>
        /// <param name="elementNames"></param>
        /// <returns></returns>
        public static bool CopyElementToXml(string xmlTemplatePath, string targetCopiedXmlFilePath, List<Dictionary<string, string>> elementNames)
        {
            // Only targetCopiedXmlFilePath is checked for existence, and it is the file the Sheet
            // elements are read from; a missing xmlTemplatePath surfaces later as false.
            if (!File.Exists(targetCopiedXmlFilePath))
            {
                throw new Exception($"找不到{targetCopiedXmlFilePath }!");
            }

            // Sheet elements matching elementNames are read from targetCopiedXmlFilePath and
            // appended under the first Sheets element of xmlTemplatePath, which is then saved.
            return CopyElementsToTargetFile(targetCopiedXmlFilePath, Sheet, elementNames, Sheets, xmlTemplatePath);

        }

    }
}
