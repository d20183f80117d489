/*
 * Asks the Dhub web API whether the current user's template BOM or design file exists for a
 * project template tree ID, posting the stored login ticket with each request. Each check tries at
 * most twice: when the first answer looks like an expired ticket, it re-acquires the ticket and
 * posts again. If re-login fails, the item is reported as absent. Exceptions are logged and then
 * rethrown, so callers choose how to handle network or parsing errors.
 */
using System;
using System.Collections.Generic;
using velnera.common.Utility;
using Velnera.LoginControl;
using System.Windows.Forms;
using Velnera.LoginControl.Utils;

namespace Velnera.Dhub.Template
{
    public class DataLayerDhub : SsoDataLayer
    {
        /// <summary>
        /// 是否存在我的模板BOM
        /// </summary>
        /// <param name="F_ProjectTemplateTree_ID"></param>
        /// <returns></returns>
        public static bool IsMyTemplateBomExist(string F_ProjectTemplateTree_ID)
        {
            try
            {
                string url = SsoCommonDefine.DhubAPI + "template/existMyTemplatebomByID";
                Dictionary<string, string> dic = new Dictionary<string, string>()
                {
                    { "ticket", m_Ticket },
                    { "projectTemplateTreeID", F_ProjectTemplateTree_ID }
                };
                // The count is read as follows: -1 means the ticket has expired, 1 means the BOM
                // exists, and any other value means it does not.
                int count = HttpHelper.PostResponseInt(url, dic, 0);
                if (count == -1)
                {
                    //重新登陆,ticket失效
                    if (GetAuthorizationTicket() != DataLayerResult.Sucess)
                    {
                        return false;
                    }

                    // The retry reuses the same URL and dictionary built before re-login.
                    count = HttpHelper.PostResponseInt(url, dic, 0);
                }

                return count == 1;
            }
            catch (Exception err)
            {
                log.Error(err);
                throw;
            }
        }

        /// <summary>
        /// 是否存在我的设计文件
        /// </summary>
        /// <param name="F_ProjectTemplateTree_ID"></param>
        /// <returns></returns>
        public static bool IsMyTemplateFileExist(string F_ProjectTemplateTree_ID)
        {
            try
            {
                string url = SsoCommonDefine.DhubAPI + "template/existsProjectTemplateFile";
                Dictionary<string, string> dic = new Dictionary<string, string>()
                {
                    { "ticket", m_Ticket },
                    { "projectTemplateTreeID", F_ProjectTemplateTree_ID }
                };
                // A false reply cannot be told apart from an expired ticket. Every negative answer
                // therefore triggers a re-login and a second request, and the second answer is
                // final.
                bool bret = HttpHelper.PostResponseBool(url, dic, false);
                if (!bret)
                {
                    //重新登陆,ticket失效
                    if (GetAuthorizationTicket() != DataLayerResult.Sucess)
                    {
                        // A failed re-login reports the file as absent rather than raising an
                        // error.
                        return false;
                    }

                    bret = HttpHelper.PostResponseBool(url, dic, false);
                }

                return bret;
            }
            catch (Exception err)
            {
                log.Error(err);
                throw;
            }
        }
    }
}
