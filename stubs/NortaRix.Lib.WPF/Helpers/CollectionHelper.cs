// 厂商库 NortaRix.Lib.WPF 的替代实现：集合扩展方法（ToListAsync、ToArrayAsync、Swap）
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NortaRix.Lib.WPF.Helpers
{
    public static class CollectionHelper
    {
        /// <summary>
        /// 在当前线程枚举（来源多为 UI 集合），返回已完成的任务
        /// </summary>
        public static Task<List<T>> ToListAsync<T>(this IEnumerable<T> source) => Task.FromResult(source.ToList());

        public static Task<T[]> ToArrayAsync<T>(this IEnumerable<T> source) => Task.FromResult(source.ToArray());

        /// <summary>
        /// 交换两个位置的元素（按索引赋值，ObservableCollection 会发出 Replace 通知）
        /// </summary>
        public static void Swap<T>(this IList<T> list, int index1, int index2)
        {
            var temp = list[index1];
            list[index1] = list[index2];
            list[index2] = temp;
        }
    }
}
