/*
 * Author as sent to clients. Per the tests, TotalBooksOwned sums the Quantity of the author's
 * books, so quantities 3 and 2 give 5.
 */
namespace LibraryAPI.DTOs
{
    public class AuthorDto
    {
        public int AuthorId { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string? Nationality { get; set; }
        public string? Biography { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public int TotalBooksOwned { get; set; }
    }
}
