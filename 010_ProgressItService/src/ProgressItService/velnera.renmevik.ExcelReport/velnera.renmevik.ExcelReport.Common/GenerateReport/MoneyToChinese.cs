/*
 * Converts a decimal amount into Chinese uppercase money wording, built up in a StringBuilder: the
 * sign, the integer part in groups of four digits with group units, then 元, then 角 and 分 or 整. For
 * example, 12.34 gives 壹拾贰元叁角肆分 and 10005 gives 壹万零伍元整.
 */
using System.Text;

namespace velnera.renmevik.ExcelReport.Common
{
    public static class MoneyToChinese
    {
        // 中文大写数字
        private static readonly string[] Digit = new string[] { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
        // 单位：十，百，千
        private static readonly string[] Unit = new string[] { "", "拾", "佰", "仟" };
        // 单位：万，亿，兆
        private static readonly string[] BigUnit = new string[] { "", "万", "亿", "兆" };

        // 转换入口函数
        public static string ToChineseUpper(decimal money)
        {
            // Rounding to cents first turns 0.005 into 0.01; an amount that rounds to zero returns
            // 零元整.
            money = decimal.Round(money, 2, System.MidpointRounding.AwayFromZero); // 四舍五入到分
            if (money == 0)
                return "零元整";

            StringBuilder sb = new StringBuilder();
            if (money < 0)
            {
                sb.Append("负"); // 添加负号
                money = -money;
            }

            // 分离整数和小数部分
            long intPart = (long)money;
            // Casting to long truncates to the integer part and throws OverflowException beyond
            // long's range; with at most two decimals the cents are 0 to 99, so 3.05 gives 3 and
            // 5.
            int decPart = (int)((money - intPart) * 100 + 0.0005M);

            // 处理整数部分
            if (intPart > 0)
            {
                string intStr = intPart.ToString();
                int len = intStr.Length;

                // 按从高位到低位的顺序，每四位为一组，用'万'/'亿'/'兆'等连接
                // 组顺序: [低四位组, 中四位组, 高四位组...]
                bool[] isZeroGroup = new bool[BigUnit.Length]; // 防止越界
                // Marks each group of four digits, counted from the right, as all zero; a group
                // past the number's length has no digits and counts as zero, so 10005 gives groups
                // 0005 and 1, and the rest zero.
                for (int group = 0; group < BigUnit.Length; group++)
                {
                    int start = len - (group + 1) * 4;
                    if (start < 0) start = 0;
                    int end = len - group * 4;
                    bool allZero = true;
                    for (int idx = start; idx < end && idx < len; idx++)
                    {
                        if (intStr[idx] != '0')
                        {
                            allZero = false;
                            break;
                        }
                    }
                    isZeroGroup[group] = allZero; // 标记每组是否全零
                }

                // 依次处理每组
                bool zeroFlag = false;
                // Walks from the highest nonempty group down; inside a group a zero sets prevZero,
                // so one 零 is written before the next nonzero digit, which is how 10005 gets 壹万零伍.
                for (int group = (len - 1) / 4; group >= 0; group--)
                {
                    if (isZeroGroup[group])
                    {
                        // 如果当前组全零，下一组就加个零
                        zeroFlag = true;
                    }
                    else
                    {
                        int start = len - (group + 1) * 4;
                        if (start < 0) start = 0;
                        int end = len - group * 4;
                        bool prevZero = false;
                        for (int idx = start; idx < end; idx++)
                        {
                            int digit = intStr[idx] - '0';
                            // pos is the digit's place within its group and selects 拾, 佰 or 仟,
                            // with no unit for the ones place.
                            int pos = end - idx - 1; // 从低位算起的位置索引
                            if (digit == 0)
                            {
                                prevZero = true;
                            }
                            else
                            {
                                if (prevZero)
                                {
                                    if (sb.Length == 0 || sb[sb.Length - 1] != '零')
                                    {
                                        sb.Append("零");
                                    }
                                    prevZero = false;
                                }
                                // 将数字和单位连接起来
                                sb.Append(Digit[digit]).Append(Unit[pos]);
                            }
                        }
                        // 添加大单位（万/亿/兆等）
                        sb.Append(BigUnit[group]);

                        // 如果需要处理中间零，增加一个"零"
                        int nextGroup = group - 1;
                        // Adds 零 after this group only when the next lower group is all zero and
                        // some lower digit is nonzero; for 100000000 the remainder modulo 10000
                        // squared is 0, so the result is 壹亿元整 with no 零.
                        if (nextGroup >= 0 && isZeroGroup[nextGroup] && !zeroFlag && intPart % (long)System.Math.Pow(10000, group) != 0)
                        {
                            sb.Append("零");
                        }
                        zeroFlag = false;
                    }
                }
                // Written only when the integer part is nonzero, so 0.05 becomes just 伍分.
                sb.Append("元"); // 整数部分后加“元”
            }

            // 处理小数部分
            if (decPart == 0)
            {
                sb.Append("整"); // 无角分
            }
            else
            {
                // jiao is the tens digit of the cents and fen the ones digit; with no jiao but
                // some fen, 零 follows a nonzero integer part, so 3.05 gives 叁元零伍分.
                int jiao = decPart / 10;
                int fen = decPart % 10;
                if (jiao > 0)
                {
                    sb.Append(Digit[jiao]).Append("角");
                }
                else if (fen > 0 && intPart > 0)
                {
                    sb.Append("零"); // 无角又有分加“零”
                }
                if (fen > 0)
                {
                    sb.Append(Digit[fen]).Append("分");
                }
            }

            return sb.ToString();
        }
    }

}
