namespace CydeRex.Biz.Poco
{
    /// <summary>
    /// A row of StoreConfig.
    /// </summary>
    public class StoreConfigPoco
    {
        public short StoreId { get; set; }
    }
}
