namespace Velnera.Common.Qualatia.Models
{
    using System.ComponentModel;

    /// <summary>
    /// 状态
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// 导入
        /// </summary>
        [Description("初始化")] Import = 0,
        /// <summary>
        /// 已编辑
        /// </summary>
        [Description("已编辑")] Edited = 8,
        /// <summary>
        /// 已生成
        /// </summary>
        [Description("已生成")] Generate = 1,
        /// <summary>
        /// 生成失败
        /// </summary>
        [Description("生成失败")] GenerateError = 2,
        /// <summary>
        /// 提交
        /// </summary>
        [Description("加密提交")] Submit = 5,
        /// <summary>
        /// 提交失败
        /// </summary>
        [Description("提交失败")] SubmitError = 4,
    }
}
