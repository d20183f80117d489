namespace ExportTemplate.Export.Util
{
    /// <summary>
    /// 模板属性值的解析
    /// </summary>
    public static class ParseUtil
    {
        /// <summary>
        /// 将属性值解析为布尔值，为空或不是布尔值时返回默认值
        /// </summary>
        /// <param name="value">属性值，如 "true"、"False"</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static bool ParseBoolean(string value, bool defaultValue)
        {
            bool result;
            // TryParse ignores case and surrounding spaces, so " TRUE " gives true, while "1" or
            // "yes" give defaultValue.
            if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out result))
            {
                return defaultValue;
            }
            return result;
        }
    }
}
