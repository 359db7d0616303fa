/*
 * Carries one row of an overdue-borrow report: the borrower, the book with its author and genre,
 * the borrow and due dates, and the number of days overdue.
 */
namespace LibraryAPI.DTOs
{
    public class OverdueReportItemDto
    {
        public int BorrowRecordId { get; set; }
        public string BorrowerName { get; set; }
        public string BorrowerEmail { get; set; }
        public int BookId { get; set; }
        public string BookTitle { get; set; }
        public string AuthorFullName { get; set; }
        public string Genre { get; set; }
        public DateTime BorrowDate { get; set; }
        public DateTime DueDate { get; set; }
        public int DaysOverdue { get; set; }
    }
}
