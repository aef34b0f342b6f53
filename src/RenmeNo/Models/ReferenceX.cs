namespace RenmeNo.Models
{
    /// <summary>
    /// 对象引用
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ReferenceX<T> where T : class
    {
        /// <summary>
        /// 引用的对象
        /// </summary>
        internal T Ref { get; set; }

        internal ReferenceX(T reference)
        {
            this.Ref = reference;
        }
    }
}
