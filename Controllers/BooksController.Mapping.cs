/*
 * Copies a Book entity field by field into the BookDto sent to clients. AuthorFullName comes from
 * the author only when the Author navigation is loaded, and is null otherwise.
 */
using LibraryAPI.DTOs;
using LibraryAPI.Models;

namespace LibraryAPI.Controllers
{
    public partial class BooksController
    {
        // =====================================================================
        // Book (with its Author loaded) -> BookDto
        // =====================================================================
        private static BookDto MapBookToDto(Book book)
        {
            return new BookDto
            {
                BookId = book.BookId,
                Title = book.Title,
                AuthorId = book.AuthorId,
                AuthorFullName = book.Author?.FullName,
                Genre = book.Genre,
                ISBN = book.ISBN,
                PublishedYear = book.PublishedYear,
                Quantity = book.Quantity
            };
        }
    }
}
