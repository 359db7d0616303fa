/*
 * Book entity. AuthorId is the foreign key behind Author, which stays null unless loaded. Quantity
 * is the total number of copies, compared against unreturned BorrowRecords when lending.
 */
namespace LibraryAPI.Models
{
    public class Book
    {
        public int BookId { get; set; }
        public string Title { get; set; } = string.Empty;
        public int AuthorId { get; set; }
        public Author? Author { get; set; }
        public string? Genre { get; set; }
        public string? ISBN { get; set; }
        public int PublishedYear { get; set; }
        public int Quantity { get; set; }
        public ICollection<BorrowRecord> BorrowRecords { get; set; } = new List<BorrowRecord>();
    }
}
