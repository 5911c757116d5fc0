/*
 * Process-wide singleton setting that the calling program or test sets before use.
 */
using Nova.SampleFrameWork.Common;

namespace Common.Params
{
    public class ConstValue : AbstractService<ConstValue>
    {
        /// <summary>
        /// 是否为箱体工具，由调用程序设置
        /// </summary>
        public bool IsCabinetTool { get; set; }
    }
}
