/*
 * Author entity. Books starts as an empty list rather than null, so new instances can add to it
 * directly.
 */
namespace LibraryAPI.Models
{
    public class Author
    {
        public int AuthorId { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string? Nationality { get; set; }
        public string? Biography { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public ICollection<Book> Books { get; set; } = new List<Book>();
    }
}
