/*
 * Request body for borrowing a book. The server sets BorrowDate and Status, and checks BookId
 * against the stock.
 */
namespace LibraryAPI.DTOs
{
    public class BorrowRecordCreateDto
    {
        public int BookId { get; set; }
        public string BorrowerName { get; set; } = string.Empty;
        public string? BorrowerIdNumber { get; set; }
        public string? BorrowerEmail { get; set; }
        public DateTime ExpectedReturnDate { get; set; }
    }
}
