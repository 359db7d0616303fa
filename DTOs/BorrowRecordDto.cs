/*
 * Borrow record as sent to clients. Status is the enum name worked out from the dates at mapping
 * time. BookTitle and AuthorFullName come from the loaded book and author, and AuthorFullName is
 * null when there is no author.
 */
namespace LibraryAPI.DTOs
{
    public class BorrowRecordDto
    {
        public int BorrowRecordId { get; set; }
        public string BorrowerName { get; set; } = string.Empty;
        public string? BorrowerIdNumber { get; set; }
        public string? BorrowerEmail { get; set; }
        public DateTime BorrowDate { get; set; }
        public DateTime ExpectedReturnDate { get; set; }
        public DateTime? ReturnDate { get; set; }
        public string Status { get; set; } = string.Empty;
        public int BookId { get; set; }
        public string BookTitle { get; set; } = string.Empty;
        public string? AuthorFullName { get; set; }
    }
}
