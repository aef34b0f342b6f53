namespace RenmeNo.Models
{
    /// <summary>
    /// 对象引用
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObjectReference<T> where T : class
    {
        /// <summary>
        /// 引用的对象
        /// </summary>
        internal T Ref { get; set; }

        /// <summary>
        /// A mutable holder: setting Ref to null detaches every holder of this same wrapper at
        /// once.
        /// </summary>
        internal ObjectReference(T reference)
        {
            this.Ref = reference;
        }
    }
}
