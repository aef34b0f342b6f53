// 厂商库 NortaRix.Lib.WPF 的替代实现：分页信息 PagerInfo（页码从 1 开始，总页数按总记录数与每页条数计算）
namespace NortaRix.Lib.WPF.Models
{
    public class PagerInfo : ObservableObject
    {
        private int m_PageIndex = 1;
        private int m_PageSize = 20;
        private int m_TotalRecordCount;

        public int PageIndex { get => m_PageIndex; set => Set(ref m_PageIndex, value); }

        public int PageSize
        {
            get => m_PageSize;
            set
            {
                if (Set(ref m_PageSize, value))
                {
                    RaisePropertyChanged(nameof(PageCount));
                }
            }
        }

        public int TotalRecordCount
        {
            get => m_TotalRecordCount;
            set
            {
                if (Set(ref m_TotalRecordCount, value))
                {
                    RaisePropertyChanged(nameof(PageCount));
                }
            }
        }

        public int PageCount => PageSize > 0 ? (TotalRecordCount + PageSize - 1) / PageSize : 0;
    }
}
