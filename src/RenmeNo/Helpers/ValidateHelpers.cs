/*
 * Validation attribute that accepts a value only when the base requirement check passes and a
 * directory exists at the path given by the value's string form.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// 验证文件夹是否存在
    /// </summary>
    public class DirectoryValidationAttribute : RequireValidationAttribute
    {
        /// <summary>
        /// 无内容时的提示文本
        /// </summary>
        /// <param name="emptyTip"></param>
        public DirectoryValidationAttribute(string emptyTip) : base(emptyTip)
        {

        }

        /// <summary>
        /// 验证是否有效
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool IsValid(object value)
        {
            if (!base.IsValid(value))
            {
                return false;
            }

            // The error message is set here before failing, so the attribute reports that the
            // folder doesn't exist.
            if (!Directory.Exists(value.ToString()))
            {
                ErrorMessage = "文件夹不存在！";
                return false;
            }

            return true;
        }
    }
}
