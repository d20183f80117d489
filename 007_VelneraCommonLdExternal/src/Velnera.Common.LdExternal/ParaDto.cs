using System;

namespace Velnera.Common.LdExternal
{
    /// <summary>
    /// Serialized to JSON by Utils.RunLdExternal and passed compressed on the helper's command
    /// line. Every field except Opacity is a string, so numeric flags such as TopMost,
    /// FormStartPosition, Width or LocationX travel as text. Opacity defaults to 1, so an unset
    /// value serializes as 1 rather than 0.
    /// </summary>
    public class ParaDto
    {
        /// <summary>
        /// 界面顶端
        /// 0：不顶端 1：顶端
        /// </summary>
        public String TopMost { get; set; }

        /// <summary>
        /// Ticket
        /// </summary>
        public String Ticket { get; set; }

        /// <summary>
        /// 人员Id
        /// </summary>
        public String MemberId { get; set; }

        /// <summary>
        /// 租户Id
        /// </summary>
        public String TenantId { get; set; }
        
        /// <summary>
        /// h5地址
        /// </summary>
        public String Url { get; set; }

        /// <summary>
        /// 是否token无效，弹出界面登录 1：弹出 2：不弹出
        /// </summary>
        public String IsAuthorization { get; set; }

        /// <summary>
        /// 自定义弹窗宽度
        /// </summary>
        public String Width { get; set; }

        /// <summary>
        ///自定义弹窗高度
        /// </summary>
        public String Height { get; set; }

        /// <summary>
        /// 位置 0：显示在左上角 1：显示在中间
        /// </summary>
        public String FormStartPosition { get; set; }

        /// <summary>
        /// X轴方向设置弹窗显示在屏幕中的位置 需设置FormStartPosition为0
        /// </summary>
        public String LocationX { get; set; }

        /// <summary>
        /// Y轴方向设置弹窗显示在屏幕中的位置 需设置FormStartPosition为0
        /// </summary>
        public String LocationY { get; set; }

        /// <summary>
        /// 透明度
        /// </summary> 
        public double Opacity { get; set; } = 1;

        /// <summary>
        /// 弹窗标题
        /// </summary>
        public String Title { get; set; }

        /// <summary>
        /// 自定义弹窗文字显示（弹出框形式显示）
        /// </summary>
        public String Content { get; set; }
    }
}
