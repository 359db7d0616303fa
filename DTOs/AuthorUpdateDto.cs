/*
 * Request body for replacing an author's fields, with the same shape as the create body.
 */
namespace LibraryAPI.DTOs
{
    public class AuthorUpdateDto
    {
        public string FullName { get; set; } = string.Empty;
        public string? Nationality { get; set; }
        public string? Biography { get; set; }
        public DateTime? DateOfBirth { get; set; }
    }
}
