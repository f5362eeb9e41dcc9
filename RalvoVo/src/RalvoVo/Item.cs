namespace RalvoVo
{
    /// <summary>
    /// One entry of ItemsViewModel's list.
    /// </summary>
    public class Item
    {
    }
}
