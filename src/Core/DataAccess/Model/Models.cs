namespace Core.DataAccess.Model
{
    /// <summary>
    /// 分页参数: page from 1, rows per page, sort column and direction (asc or desc).
    /// </summary>
    public class Pagination
    {
        public int page { get; set; }
        public int rows { get; set; }
        public string sidx { get; set; }
        public string sord { get; set; }
    }

    /// <summary>
    /// One page: records counts every row, Data holds this page's rows.
    /// </summary>
    public class PageData
    {
        public int records { get; set; }
        public object Data { get; set; }
    }

    public class ResultData<T>
    {
        public T Data { get; set; }
    }

    public class NodePackage
    {
        public int id { get; set; }
        public string packageName { get; set; }
        public string drName { get; set; }
        public string version { get; set; }
    }

    public class Function
    {
        public string modulePath { get; set; }
        public string scriptContent { get; set; }
    }
}
