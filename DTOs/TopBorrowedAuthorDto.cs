/*
 * One row of the top-borrowed authors list; TotalBorrows counts borrow records across the author's
 * books.
 */
namespace LibraryAPI.DTOs
{
    public class TopBorrowedAuthorDto
    {
        public int AuthorId { get; set; }
        public string AuthorFullName { get; set; } = string.Empty;
        public string? Nationality { get; set; }
        public int TotalBorrows { get; set; }
    }
}
