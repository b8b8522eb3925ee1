/*
 * Holds one page of a paged response: its entities plus paging metadata. HasEntities is false when
 * Entities is null or empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class PageMessageViewModel<T>
    {
        public IEnumerable<T> Entities { get; set; }
        public bool HasEntities => Entities != null && Entities.Any();
        public int ActualPage { get; set; }
        public bool IsLastPage { get; set; }
        public int PageCount { get; set; }
        public int PageSize { get; set; }
        public int RowsCount { get; set; }
        public int StartIndex { get; set; }
    }
}
