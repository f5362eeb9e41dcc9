namespace RalvoVo
{
    /// <summary>
    /// One entry of ItemsViewModel's list, made on NewItemPage.
    /// </summary>
    public class Item
    {
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
