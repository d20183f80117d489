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
            var r = TemplateHelper.SplitExcelReference("ab12");
            Assert.Equal("ab", r.Item1);
            Assert.Equal(12, r.Item2);
            Assert.Throws<ArgumentException>(() => TemplateHelper.SplitExcelReference("12AB"));
            Assert.Throws<ArgumentException>(() => TemplateHelper.SplitExcelReference("A"));
        }

        [Theory]
        [InlineData(1, "A")]
        [InlineData(26, "Z")]
        [InlineData(27, "AA")]
        [InlineData(702, "ZZ")]
        [InlineData(703, "AAA")]
        public void ColumnNameAndIndexConvertBothWays(int index, string name)
        {
            Assert.Equal(name, TemplateHelper.GetExcelColumnName(index));
            Assert.Equal(index, TemplateHelper.GetExcelColumnIndex(name.ToLower()));
        }

        [Fact]
        public void ColumnConversionsRefuseBadInput()
        {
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
        public void WritesAmountsInCapitals(string amount, string expected)
        {
            Assert.Equal(expected, MoneyToChinese.ToChineseUpper(decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
