/*
 * Query-string filters for listing borrow records; unset or blank values are skipped.
 */
namespace LibraryAPI.DTOs
{
    public class BorrowRecordFilterParams
    {
        public string? BorrowerName { get; set; }
        public string? BorrowerIdNumber { get; set; }
        public int? BookId { get; set; }
    }
}
