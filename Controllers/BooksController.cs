/*
 * Serves book records over HTTP: a filtered list, single lookup, create, update and delete. Each
 * action uses its own LibraryDbContext and returns books through MapBookToDto, with the Author
 * navigation loaded first so the mapping can read it. Create and update share the same checks:
 * quantity not negative, ISBN required and stored without hyphens or spaces, and no other book
 * holding that ISBN. Update adds a rule for changing the author of a Classics book that has open
 * borrows.
 */
using LibraryAPI.Data;
using LibraryAPI.DTOs;
using LibraryAPI.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LibraryAPI.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class BooksController : ControllerBase
    {
        // =====================================================================
        // GET /api/books?isbn=...&title=...&genre=...&authorId=...
        // =====================================================================
        [HttpGet]
        public async Task<ActionResult<IEnumerable<BookDto>>> GetBooks([FromQuery] BookFilterParams filters)
        {
            using var db = new LibraryDbContext();
            // Author is included so the mapping can read the author's details.
            var query = db.Books.Include(b => b.Author).AsQueryable();

            if (!string.IsNullOrWhiteSpace(filters.ISBN))
            {
                string isbnLower = filters.ISBN.ToLower();
                // The match is a case-insensitive substring; books with no ISBN never match an
                // ISBN filter.
                query = query.Where(b => b.ISBN != null && b.ISBN.ToLower().Contains(isbnLower));
            }

            if (!string.IsNullOrWhiteSpace(filters.Title))
            {
                string titleLower = filters.Title.ToLower();
                query = query.Where(b => b.Title.ToLower().Contains(titleLower));
            }

            if (!string.IsNullOrWhiteSpace(filters.Genre))
            {
                string genreLower = filters.Genre.ToLower();
                // Books with no genre are excluded whenever a genre filter is given.
                query = query.Where(b => b.Genre != null && b.Genre.ToLower().Contains(genreLower));
            }

            if (filters.AuthorId.HasValue)
            {
                // Author is matched exactly by id, unlike the text filters above.
                query = query.Where(b => b.AuthorId == filters.AuthorId.Value);
            }

            var books = await query.ToListAsync();
            var dtos = books.Select(b => MapBookToDto(b));

            return Ok(dtos);
        }

        // =====================================================================
        // GET /api/books/{id}
        // =====================================================================
        [HttpGet("{id}")]
        public async Task<ActionResult<BookDto>> GetBook(int id)
        {
            using var db = new LibraryDbContext();
            var book = await db.Books.Include(b => b.Author).FirstOrDefaultAsync(b => b.BookId == id);
            if (book == null) return NotFound();

            return MapBookToDto(book);
        }

        // =====================================================================
        // POST /api/books
        // =====================================================================
        [HttpPost]
        public async Task<ActionResult<BookDto>> CreateBook([FromBody] BookCreateDto dto)
        {
            using var db = new LibraryDbContext();

            // Zero copies are allowed; only negative quantities are rejected.
            if (dto.Quantity < 0)
                return BadRequest("Quantity cannot be negative.");

            if (string.IsNullOrWhiteSpace(dto.ISBN))
                return BadRequest("ISBN is required.");

            // Only hyphens and spaces are removed, so "978-0-14 044913-6" becomes "9780140449136";
            // both the stored value and the duplicate check use this form.
            string normalizedIsbn = dto.ISBN.Replace("-", "").Replace(" ", "");
            
            var isbnExists = await db.Books.AnyAsync(b => b.ISBN != null && b.ISBN == normalizedIsbn);
            if (isbnExists)
                return BadRequest("A book with this ISBN already exists.");

            var book = new Book
            {
                Title = dto.Title,
                AuthorId = dto.AuthorId,
                Genre = dto.Genre,
                ISBN = normalizedIsbn,
                PublishedYear = dto.PublishedYear,
                Quantity = dto.Quantity
            };

            db.Books.Add(book);
            await db.SaveChangesAsync();

            // Setting AuthorId does not fill the Author navigation on a new entity, so it is
            // loaded explicitly before mapping.
            await db.Entry(book).Reference(b => b.Author).LoadAsync();

            return StatusCode(StatusCodes.Status201Created, MapBookToDto(book));
        }

        // =====================================================================
        // PUT /api/books/{id}
        // =====================================================================
        [HttpPut("{id}")]
        public async Task<ActionResult<BookDto>> UpdateBook(int id, [FromBody] BookUpdateDto dto)
        {
            using var db = new LibraryDbContext();
            var book = await db.Books.Include(b => b.Author).FirstOrDefaultAsync(b => b.BookId == id);
            if (book == null) return NotFound();

            if (dto.Quantity < 0)
                return BadRequest("Quantity cannot be negative.");

            if (string.IsNullOrWhiteSpace(dto.ISBN))
                return BadRequest("ISBN is required.");

            string normalizedIsbn = dto.ISBN.Replace("-", "").Replace(" ", "");

            // This book is excluded, so saving it with its own unchanged ISBN is not treated as a
            // duplicate.
            var isbnExists = await db.Books.AnyAsync(b => b.ISBN != null && b.ISBN == normalizedIsbn && b.BookId != id);
            if (isbnExists)
                return BadRequest("A book with this ISBN already exists.");

            // This must be computed before AuthorId is overwritten below.
            bool authorChanged = book.AuthorId != dto.AuthorId;

            // The test uses the genre stored before this update and an exact, case-sensitive
            // comparison; a borrow counts as active while its ReturnDate is null.
            if (authorChanged && book.Genre == "Classics")
            {
                bool hasActiveBorrows = await db.BorrowRecords
                    .AnyAsync(br => br.BookId == id && br.ReturnDate == null);
                
                if (hasActiveBorrows)
                    return BadRequest("An author cannot be changed for a book in the 'Classics' genre if it has active borrow records.");
            }

            book.Title = dto.Title;
            book.AuthorId = dto.AuthorId;
            book.Genre = dto.Genre;
            book.ISBN = normalizedIsbn;
            book.PublishedYear = dto.PublishedYear;
            book.Quantity = dto.Quantity;

            await db.SaveChangesAsync();
            // Loads the author that matches the possibly changed AuthorId, so the response shows
            // the new author.
            await db.Entry(book).Reference(b => b.Author).LoadAsync();

            return Ok(MapBookToDto(book));
        }

        // =====================================================================
        // DELETE /api/books/{id}
        // =====================================================================
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteBook(int id)
        {
            using var db = new LibraryDbContext();
            var book = await db.Books.FindAsync(id);
            if (book == null) return NotFound();

            db.Books.Remove(book);
            // Under the model's cascade configuration, the book's borrow records are deleted with
            // it.
            await db.SaveChangesAsync();

            return NoContent();
        }
    }
}
