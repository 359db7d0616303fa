/*
 * Request body for replacing a book. It has the same fields as the create body, and Quantity is
 * the total number of copies owned.
 */
namespace LibraryAPI.DTOs
{
    public class BookUpdateDto
    {
        public string Title { get; set; } = string.Empty;
        public int AuthorId { get; set; }
        public string? Genre { get; set; }
        public string? ISBN { get; set; }
        public int PublishedYear { get; set; }
        public int Quantity { get; set; }
    }
}
