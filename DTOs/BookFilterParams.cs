/*
 * Query-string filters for listing books; every property is nullable.
 */
namespace LibraryAPI.DTOs
{
    public class BookFilterParams
    {
        public string? ISBN { get; set; }
        public string? Title { get; set; }
        public string? Genre { get; set; }
        public int? AuthorId { get; set; }
    }
}
