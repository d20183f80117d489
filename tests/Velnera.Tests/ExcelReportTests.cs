/*
 * Exercises the ExcelReport helpers with xUnit: cell-reference and column-name conversion in
 * TemplateHelper, capital amounts from MoneyToChinese, the Matrix grid of labelled cells, and the
 * reading and XML editing of .myxml templates by TemplateSheetMatrix and TemplateHelper. The
 * conversions and Matrix are checked with fixed inputs and expected values. TemplateTests copies
 * the repository's sample.myxml into a temporary folder of its own, because several tests rewrite
 * or copy the template. The constructor creates that folder, and Dispose deletes it after each
 * test.
 */
using System;
using velnera.renmevik.ExcelReport.Common;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 010 TemplateHelper：单元格引用与列名、列号的规则
    /// </summary>
    public class TemplateHelperReferenceTests
    {
        [Fact]
        public void SplitsCellReferenceAndRefusesOthers()
        {
            // The letters and the digits are split into a tuple, so "ab12" gives ("ab", 12), and
            // the letters keep the lower case they were given in.
            var r = TemplateHelper.SplitExcelReference("ab12");
            Assert.Equal("ab", r.Item1);
            Assert.Equal(12, r.Item2);
            // A reference must be letters followed by digits, so digits first, or letters with no
            // row number, are refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => TemplateHelper.SplitExcelReference("12AB"));
            Assert.Throws<ArgumentException>(() => TemplateHelper.SplitExcelReference("A"));
        }

        /// <summary>
        /// Column names count in base 26 with no zero digit. 27 is one full round A..Z and then A,
        /// giving AA; 702 = 26*26 + 26 gives ZZ; 703 rolls over to AAA.
        /// </summary>
        [Theory]
        [InlineData(1, "A")]
        [InlineData(26, "Z")]
        [InlineData(27, "AA")]
        [InlineData(702, "ZZ")]
        [InlineData(703, "AAA")]
        public void ColumnNameAndIndexConvertBothWays(int index, string name)
        {
            Assert.Equal(name, TemplateHelper.GetExcelColumnName(index));
            // Passing the name in lower case checks that the index conversion reads the letters
            // without regard to case.
            Assert.Equal(index, TemplateHelper.GetExcelColumnIndex(name.ToLower()));
        }

        [Fact]
        public void ColumnConversionsRefuseBadInput()
        {
            // Column numbers start at 1, so 0 is out of range. An empty name is refused as null,
            // and a name containing a digit is refused as invalid.
            Assert.Throws<ArgumentOutOfRangeException>(() => TemplateHelper.GetExcelColumnName(0));
            Assert.Throws<ArgumentNullException>(() => TemplateHelper.GetExcelColumnIndex(""));
            Assert.Throws<ArgumentException>(() => TemplateHelper.GetExcelColumnIndex("A1"));
        }
    }

    /// <summary>
    /// 010 MoneyToChinese：金额转中文大写
    /// </summary>
    public class MoneyToChineseTests
    {
        /// <summary>
        /// The cases cover zero and inner zeros that collapse to a single 零. They also cover the 万
        /// and 亿 groups, fractions written without 整, and negatives prefixed with 负. Last is
        /// rounding: 9.995 is expected to come out as ten yuan with no jiao or fen.
        /// </summary>
        [Theory]
        [InlineData("0", "零元整")]
        [InlineData("1234", "壹仟贰佰叁拾肆元整")]
        [InlineData("100000", "壹拾万元整")]
        [InlineData("1.10", "壹元壹角")]
        [InlineData("0.05", "伍分")]
        [InlineData("1001.05", "壹仟零壹元零伍分")]
        [InlineData("100010000", "壹亿零壹万元整")]
        [InlineData("120000005", "壹亿贰仟万零伍元整")]
        [InlineData("-5.2", "负伍元贰角")]
        [InlineData("9.995", "壹拾元整")]
        public void WritesAmountsInCapitals(string amount, string expected)
        {
            // The amount is parsed with the invariant culture, so the decimal point in the data
            // reads the same whatever the machine locale.
            Assert.Equal(expected, MoneyToChinese.ToChineseUpper(decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}

namespace Velnera.Tests
{
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// 010 Matrix：按行列或在末列之后添加、替换、删除、列名标签、转换为 DataTable
    /// </summary>
    public class MatrixTests
    {
        /// <summary>
        /// Builds a three-column matrix named T. The Add without a column places each value after
        /// the row's last used column, so x and y land in columns 1 and 2 of row 1. In row 2, z is
        /// placed at column 3 and w then follows at column 4.
        /// </summary>
        private static Matrix Sample()
        {
            var m = new Matrix("T", new List<string> { "a", "b", "c" });
            m.Add(1, "x").Add(1, "y");
            m.Add(2, 3, "z").Add(2, "w");
            return m;
        }

        [Fact]
        public void AddsByPositionOrAfterTheLastColumnWithLabelsFromColumnNames()
        {
            var m = Sample();

            // Indexing by row alone yields that row's items in column order.
            Assert.Equal(new[] { "x", "y" }, m[1].Select(i => i.Value));
            Assert.Equal(new[] { 3, 4 }, m[2].Select(i => i.Column));
            // Labels are taken from the column names by position, so column 2 is b. Column 4 lies
            // past the three names and has no label.
            Assert.Equal("b", m[1, 2].Label);
            Assert.Equal("c", m[2, 3].Label);
            Assert.Null(m[2, 4].Label);
            // The indexer taking a row and a column name returns the cell's value, not the item.
            Assert.Equal("y", m[1, "b"]);
            // With false as the second argument the integer is read as a column, so this yields
            // the items of column 3 across all rows.
            Assert.Equal(new[] { "z" }, m[3, false].Select(i => i.Value));
            // The counts follow the cells present: two rows, and four columns because w at column
            // 4 goes past the three named ones. The minimums are the smallest row and column in
            // use.
            Assert.Equal(2, m.RowCount);
            Assert.Equal(4, m.ColumnCount);
            Assert.Equal(1, m.RowMin);
            Assert.Equal(1, m.ColumnMin);
        }

        [Fact]
        public void ReplacesAndRemovesCellsAndRows()
        {
            var m = Sample();

            // Adding at an occupied position leaves the new value x2 at (1,1).
            m.Add(1, 1, "x2");
            m.ReplaceItem(new MatrixItem(2, 3, "z2"));
            Assert.Equal("x2", m[1, 1].Value);
            Assert.Equal("z2", m[2, 3].Value);

            // RemoveItem accepts either a position or the item itself and returns the matrix, so
            // calls can be chained.
            m.RemoveItem(1, 2).RemoveItem(m[2, 4]);
            Assert.False(m.Find(1, 2));
            Assert.False(m.Find(2, 4));

            // Removing row 1 also drops its key from Rows. Only z from row 2 is left among Items,
            // since w was removed just above.
            m.RemoveRow(1);
            Assert.Empty(m[1]);
            Assert.False(m.Rows.ContainsKey(1));
            Assert.Single(m.Items);
        }

        [Fact]
        public void ConvertsToADataTableOfItsNamedColumns()
        {
            // Column 1 has an empty name and does not appear in the table. Only named columns
            // become DataColumns, in list order.
            var m = new Matrix("设备", new List<string> { "", "名称", "数量" });
            // Declaring 数量 as int gives that DataColumn the int type, which is checked below.
            m.UpdateColumnType("数量", typeof(int));
            m.Add(1, 2, "断路器").Add(1, 3, 3);
            m.Add(2, 2, null).Add(2, 3, 2);
            // Row 3 is filled column 3 first, yet its table row still reads name then count, so
            // values are placed by column and not by the order they were added.
            m.Add(3, 3, 1).Add(3, 2, "隔离开关");
            m.Add(4, 3, 4);

            // This assignment relies on Matrix's implicit conversion to DataTable.
            DataTable table = m;

            Assert.Equal("设备", table.TableName);
            Assert.Equal(new[] { "名称", "数量" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(typeof(int), table.Columns["数量"].DataType);
            Assert.Equal(new object[] { "断路器", 3 }, table.Rows[0].ItemArray);
            // A null string cell comes out as an empty string. Row 4, which never had column 2
            // set, comes out as DBNull.
            Assert.Equal(new object[] { "", 2 }, table.Rows[1].ItemArray);
            Assert.Equal(new object[] { "隔离开关", 1 }, table.Rows[2].ItemArray);
            Assert.Equal(new object[] { DBNull.Value, 4 }, table.Rows[3].ItemArray);
            // A matrix built with no arguments converts to null rather than to an empty table.
            Assert.Null((DataTable)new Matrix());
        }

        [Fact]
        public void EmptyMatrixAndMissingColumn()
        {
            // The integer form names the columns F1 and F2 without adding any cells.
            var m = new Matrix("T", 2);

            Assert.True(m.IsEmpty);
            Assert.Equal(0, m.RowCount);
            // An empty matrix reports -1 for its minimum row and column. Lookups return null or an
            // empty sequence instead of throwing.
            Assert.Equal(-1, m.RowMin);
            Assert.Equal(-1, m.ColumnMin);
            Assert.Null(m[1, 1]);
            Assert.Null(m[1, "F1"]);
            Assert.Empty(m[1]);
            Assert.Equal(new[] { "F1", "F2" }, m.ColumnNames.Select(c => c.Item1));
            // An unknown column name throws the base Exception type, which Assert.Throws matches
            // exactly. A null matrix name is refused by the constructor.
            Assert.Throws<Exception>(() => m.UpdateColumnType("F3", typeof(int)));
            Assert.Throws<ArgumentNullException>(() => new Matrix(null, 2));
        }
    }

    /// <summary>
    /// 010 TemplateSheetMatrix（由 .myxml 模板得到工作表的表格矩阵）与 TemplateHelper 的 XML 操作
    /// </summary>
    public class TemplateTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name gives each test instance a folder of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "velnera-template-" + Guid.NewGuid().ToString("N"));
        private readonly string _template;

        public TemplateTests()
        {
            Directory.CreateDirectory(_folder);
            _template = Path.Combine(_folder, "sample.myxml");
            // The tests edit this copy, never the sample kept in the repository.
            File.Copy(Path.Combine(Sandbox.RepoRoot, "examples", "ExcelReportExample", "sample.myxml"), _template);
        }

        private static string[] SheetNames(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            // Collects the name attribute of every Sheet element at any depth, in document order.
            return doc.SelectNodes("//Sheet").Cast<XmlElement>().Select(s => s.GetAttribute("name")).ToArray();
        }

        [Fact]
        public void TablesOfASheetBecomeMatricesAtTheirLocation()
        {
            // Each table of sheet 汇总 becomes a Matrix item placed at the table's location cell.
            // Two are expected: ProjectInfo at row 2, column 2, and Devices at row 5, column 1.
            var sheet = new TemplateSheetMatrix(_template, "汇总");

            Assert.Equal(new[] { "ProjectInfo", "Devices" }, sheet.Items.Select(i => ((Matrix)i.Value).Name));
            Assert.Equal(new[] { 2, 5 }, sheet.Items.Select(i => i.Row));
            Assert.Equal(new[] { 2, 1 }, sheet.Items.Select(i => i.Column));
            var info = (Matrix)sheet[2, 2].Value;
            // Each field becomes an item whose value is its column letter and whose label is the
            // field's text, such as 项目名称 or 客户.
            Assert.Equal(new object[] { "B", "C" }, info.Items.Select(i => i.Value));
            Assert.Equal(new[] { "项目名称", "客户" }, info.Items.Select(i => i.Label));
            // direction="false"：其余字段记下一行的行号
            Assert.Equal(new object[] { "A", 6, 6 }, ((Matrix)sheet[5, 1].Value).Items.Select(i => i.Value));
            // 没有 direction 时按水平方向
            Assert.Equal(new object[] { "C", "D" }, ((Matrix)new TemplateSheetMatrix(_template, "明细").Items.Single().Value).Items.Select(i => i.Value));
            // An unknown sheet gives an empty matrix rather than an error. CalcXmlTemplateMatrix
            // finds Details even though that table is not on 汇总, and returns null for a source
            // that does not exist.
            Assert.True(new TemplateSheetMatrix(_template, "无").IsEmpty);
            Assert.Equal("Details", sheet.CalcXmlTemplateMatrix("Details").Name);
            Assert.Null(sheet.CalcXmlTemplateMatrix("无"));
        }

        [Fact]
        public void UpdatedTablesAreFoundAndGiveTheOffsetsOfTheTablesBefore()
        {
            var sheet = new TemplateSheetMatrix(_template, "汇总");
            // Before any update, FindCurrentItem returns null, while the NoData lookup still
            // returns the table's matrix from the template.
            Assert.Null(sheet.FindCurrentItem("Devices"));
            Assert.Equal("Devices", sheet.FindCurrentItemMatrixNoData("Devices").Name);

            // Records how much each table grew: ProjectInfo by 3 rows and 0 columns, Devices by 2
            // rows and 1 column.
            sheet.UpdateTableMatrix("ProjectInfo", 3, 0);
            var devices = sheet.UpdateTableMatrix("Devices", 2, 1);

            Assert.Same(devices, sheet.FindCurrentItem("Devices"));
            Assert.Equal(2, sheet.FindCurrentItem("Devices").IncreasedRow);
            Assert.Equal("Devices", sheet.FindCurrentItemMatrix("Devices").Name);
            // Devices sits below ProjectInfo, so its offset is ProjectInfo's 3 added rows;
            // ProjectInfo has no table before it and gets (0,0). With the flags false,true,
            // ProjectInfo's offset is (0,1), matching the one column Devices added. true,true
            // gives Devices (0,0), and false,false gives null.
            Assert.Equal(Tuple.Create(3, 0), sheet.GetOffset("Devices"));
            Assert.Equal(Tuple.Create(0, 0), sheet.GetOffset("ProjectInfo"));
            Assert.Equal(Tuple.Create(0, 1), sheet.GetOffset("ProjectInfo", false, true));
            Assert.Equal(Tuple.Create(0, 0), sheet.GetOffset("Devices", true, true));
            Assert.Null(sheet.GetOffset("Devices", false, false));

            // A matrix built with no template holds no tables, so update, lookup and offset all
            // return null.
            var empty = new TemplateSheetMatrix();
            Assert.Null(empty.UpdateTableMatrix("Devices"));
            Assert.Null(empty.FindCurrentItem("Devices"));
            Assert.Null(empty.GetOffset("Devices"));
        }

        [Fact]
        public void FindsElementsByAttributeAnywhereBelow()
        {
            // Table elements are matched at any depth by their source attribute. A missing file
            // gives null rather than an exception.
            Assert.Equal("C3", TemplateHelper.GetElementByAttributeValue(_template, "Table", "source", "Details").GetAttribute("location"));
            Assert.Null(TemplateHelper.GetElementByAttributeValue(_template, "Table", "source", "无"));
            Assert.Null(TemplateHelper.GetElementByAttributeValue(Path.Combine(_folder, "missing.myxml"), "Table", "source", "Details"));
            // Each dictionary is one set of attribute conditions. Only the Devices set matches an
            // element, the table at A5.
            var found = TemplateHelper.GetElements(_template, "Table", new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "source", "Devices" }, { "direction", "false" } },
                new Dictionary<string, string> { { "source", "ProjectInfo" }, { "direction", "false" } },
            });
            Assert.Equal(new[] { "A5" }, found.Select(e => e.GetAttribute("location")));
            // An empty list of condition sets is refused.
            Assert.Throws<ArgumentException>(() => TemplateHelper.GetElements(_template, "Table", new List<Dictionary<string, string>>()));
        }

        [Fact]
        public void CopiesChosenSheetsToANewXmlAndRemovesSheets()
        {
            var copy = Path.Combine(_folder, "copy.myxml");

            // Copies sheet 明细 into a new file and sets its template attribute to 回执.xlsx. The out
            // parameters give the workbook path, the name 报价汇总 and whether a requested sheet was
            // found.
            Assert.True(TemplateHelper.CopySheetsToNewXml(new List<string> { "明细" }, _template, copy, "回执.xlsx", out var xlsx, out var schema, out var exist));

            Assert.Equal(new[] { "明细" }, SheetNames(copy));
            Assert.EndsWith("ExcelTemplate/报价汇总.xlsx", xlsx);
            Assert.Equal("报价汇总", schema);
            Assert.True(exist);
            Assert.Contains("template=\"回执.xlsx\"", File.ReadAllText(copy));
            // Copying again overwrites the target. The sheets keep the template's order, 汇总 before
            // 明细, not the order they were asked for in.
            Assert.True(TemplateHelper.CopySheetsToNewXml(new List<string> { "明细", "汇总" }, _template, copy, null, out xlsx, out schema, out exist));
            Assert.Equal(new[] { "汇总", "明细" }, SheetNames(copy));
            // Asking only for a sheet the template lacks sets exist to false.
            TemplateHelper.CopySheetsToNewXml(new List<string> { "无" }, _template, copy, null, out xlsx, out schema, out exist);
            Assert.False(exist);

            // Removal rewrites the source template itself, leaving only 明细.
            Assert.True(TemplateHelper.RemoveSheetsFromXml(new List<string> { "汇总" }, _template, out xlsx));
            Assert.Equal(new[] { "明细" }, SheetNames(_template));
        }

        [Fact]
        public void CopiesElementsIntoAnotherFile()
        {
            var target = Path.Combine(_folder, "target.myxml");
            // A minimal target holding one Sheet named 新, to receive the copied elements.
            File.WriteAllText(target, "<Template><Sheets><Sheet name=\"新\" /></Sheets></Template>");
            var details = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "source", "Details" } } };

            // The Details table is copied in as a child of the target's Sheet element, as the
            // lookup below confirms.
            Assert.True(TemplateHelper.CopyElementsToTargetFile(_template, "Table", details, "Sheet", target));
            // 源文件不存在、目标里没有父元素：没有拷贝，不报成功
            Assert.False(TemplateHelper.CopyElementsToTargetFile(Path.Combine(_folder, "missing.myxml"), "Table", details, "Sheet", target));
            Assert.False(TemplateHelper.CopyElementsToTargetFile(_template, "Table", details, "Sheets2", target));
            Assert.Equal("Details", TemplateHelper.GetElementByAttributeValue(target, "Sheet", "name", "新").FirstChild.Attributes["source"].Value);

            var sheet = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "name", "新" } } };
            // The copy here goes from the second file into the first: sheet 新 from the target is
            // appended to the template.
            Assert.True(TemplateHelper.CopyElementToXml(_template, target, sheet));
            Assert.Equal(new[] { "汇总", "明细", "新" }, SheetNames(_template));
            // A missing source file throws the base Exception type.
            Assert.Throws<Exception>(() => TemplateHelper.CopyElementToXml(_template, Path.Combine(_folder, "missing.myxml"), sheet));
        }

        public void Dispose()
        {
            // Deletes the folder together with every file the test wrote into it.
            Directory.Delete(_folder, true);
        }
    }
}
