/*
 * Lists three borrow states: active, returned and overdue.
 */
namespace LibraryAPI.Models
{
    public enum BorrowStatus
    {
        Active,
        Returned,
        Overdue
    }
}
