// 厂商库 NortaRix.Lib.WPF 的替代实现：带数据验证的通知基类 DataErrorObservableObject（IDataErrorInfo，按属性上的 ValidationAttribute 验证）
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace NortaRix.Lib.WPF.Models
{
    public class DataErrorObservableObject : ObservableObject, IDataErrorInfo
    {
        public virtual string Error { get; protected set; }

        /// <summary>
        /// 验证指定属性：返回第一个不通过的 ValidationAttribute 的 ErrorMessage（在 IsValid 之后读取），全部通过返回 null
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var property = GetType().GetProperty(columnName);
                if (property == null)
                {
                    return null;
                }
                var value = property.GetValue(this);
                foreach (var attr in property.GetCustomAttributes<ValidationAttribute>(true))
                {
                    if (!attr.IsValid(value))
                    {
                        return attr.ErrorMessage;
                    }
                }
                return null;
            }
        }
    }
}
