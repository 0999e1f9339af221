/*
 * Extends the API evidence result with display-ready text: a Chinese label for the document type,
 * a local time string, and a download hint that depends on whether an attachment exists.
 */
using System;

namespace SmartDS.Models
{
    public class EviModel : SmartDS.ApiModels.EviResult
    {
        public string EviTypeChinese
        {
            get
            {
                string sEviType = string.Empty;
                // Any type outside the five listed cases yields an empty label.
                switch (Type)
                {
                    case ApiModels.EviType.Determine:
                        sEviType = "定损单";//定损单
                        break;
                    case ApiModels.EviType.Survey:
                        sEviType = "查勘单";//查勘单
                        break;
                    case ApiModels.EviType.Liability:
                        sEviType = "责任协议书";//责任协议书
                        break;
                    case ApiModels.EviType.Transfer:
                        sEviType = "转账授权";//转账授权
                        break;
                    case ApiModels.EviType.Additional:
                        sEviType = "补充资料单";//补充资料单
                        break;
                }

                return sEviType;
            }
        }

        public string ReportTimeHumanizer
        {
            get
            {
                // UpdatedOn is shifted to device local time and formatted to the minute as
                // year-month-day hour:minute in 24-hour form.
                return this.UpdatedOn.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
        }

        public string CanDownloadTip
        {
            get
            {
                // A null, empty or whitespace-only path means the document is still being
                // generated.
                if (string.IsNullOrWhiteSpace(this.AttachmentPath))
                {
                    return "单据正在生成中，暂不可下载";
                }
                else
                {
                    return "点击在浏览器中查看";
                }
            }
        }
    }
}
