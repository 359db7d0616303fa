/*
 * Turns a borrow record, with its book and author loaded, into the DTO sent to clients. The status
 * is worked out from the dates at the given moment instead of being read from the stored Status.
 */
using LibraryAPI.DTOs;
using LibraryAPI.Models;

namespace LibraryAPI.Controllers
{
    public partial class BorrowRecordsController
    {
        // =====================================================================
        // BorrowRecord (with its Book and Author loaded) -> BorrowRecordDto,
        // its status worked out at the given moment
        // =====================================================================
        private static BorrowRecordDto MapBorrowRecordToDto(BorrowRecord record, DateTime now)
        {
            // A return date means Returned. Otherwise a due date strictly before now means Overdue
            // and anything else means Active, so a record due exactly now is still Active.
            BorrowStatus status = record.ReturnDate.HasValue ? BorrowStatus.Returned
                : record.ExpectedReturnDate < now ? BorrowStatus.Overdue
                : BorrowStatus.Active;

            return new BorrowRecordDto
            {
                BorrowRecordId = record.BorrowRecordId,
                BorrowerName = record.BorrowerName,
                BorrowerIdNumber = record.BorrowerIdNumber,
                BorrowerEmail = record.BorrowerEmail,
                BorrowDate = record.BorrowDate,
                ExpectedReturnDate = record.ExpectedReturnDate,
                ReturnDate = record.ReturnDate,
                Status = status.ToString(),
                BookId = record.BookId,
                BookTitle = record.Book.Title,
                AuthorFullName = record.Book.Author?.FullName
            };
        }
    }
}
