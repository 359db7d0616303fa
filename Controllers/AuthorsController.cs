/*
 * Serves author records over HTTP: a filtered list, single lookup, create, update, delete, and a
 * ranking of authors by how often their books were borrowed. Each action opens its own
 * LibraryDbContext, so no state is shared between requests. Loaded entities are mapped by hand to
 * AuthorDto or TopBorrowedAuthorDto. Wherever books are loaded, their quantities are summed into a
 * per-author total. Create and update apply the same date-of-birth checks before anything is
 * written.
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
    public class AuthorsController : ControllerBase
    {
        // =====================================================================
        // GET /api/authors?name=...&nationality=...
        // =====================================================================
        [HttpGet]
        public async Task<ActionResult<IEnumerable<AuthorDto>>> GetAuthors(
            [FromQuery] string? name,
            [FromQuery] string? nationality)
        {
            using var db = new LibraryDbContext();
            // Books are included because every returned DTO sums their quantities, and the sum
            // then needs no further query.
            var query = db.Authors.Include(a => a.Books).AsQueryable();

            if (!string.IsNullOrWhiteSpace(name))
            {
                string nameLower = name.ToLower();
                // Both sides are lowercased, so this is a case-insensitive substring match; "tol"
                // matches "Leo Tolstoy".
                query = query.Where(a => a.FullName.ToLower().Contains(nameLower));
            }

            if (!string.IsNullOrWhiteSpace(nationality))
            {
                string natLower = nationality.ToLower();
                // Authors with no nationality are excluded whenever a nationality filter is given.
                query = query.Where(a => a.Nationality != null && a.Nationality.ToLower().Contains(natLower));
            }

            // The filters run in the database, while the DTO projection below runs in memory over
            // this loaded list.
            var authors = await query.ToListAsync();
            // TotalBooksOwned adds up the Quantity of each book, so books with quantities 3 and 2
            // give 5, and an author with no books gets 0.
            var dtos = authors.Select(a => new AuthorDto
            {
                AuthorId = a.AuthorId,
                FullName = a.FullName,
                Nationality = a.Nationality,
                Biography = a.Biography,
                DateOfBirth = a.DateOfBirth,
                TotalBooksOwned = a.Books.Sum(b => b.Quantity)
            });

            return Ok(dtos);
        }

        // =====================================================================
        // GET /api/authors/{id}
        // =====================================================================
        [HttpGet("{id}")]
        public async Task<ActionResult<AuthorDto>> GetAuthor(int id)
        {
            using var db = new LibraryDbContext();
            // Books are loaded so the returned total reflects every copy held for this author.
            var author = await db.Authors.Include(a => a.Books).FirstOrDefaultAsync(a => a.AuthorId == id);
            if (author == null) return NotFound();

            return new AuthorDto
            {
                AuthorId = author.AuthorId,
                FullName = author.FullName,
                Nationality = author.Nationality,
                Biography = author.Biography,
                DateOfBirth = author.DateOfBirth,
                TotalBooksOwned = author.Books.Sum(b => b.Quantity)
            };
        }

        // =====================================================================
        // POST /api/authors
        // =====================================================================
        [HttpPost]
        public async Task<ActionResult<AuthorDto>> CreateAuthor([FromBody] AuthorCreateDto dto)
        {
            // Date of birth is mandatory on create, so a body without it is rejected before any
            // database work.
            if (dto.DateOfBirth == null)
                return BadRequest("Date of birth is required.");

            // The value is compared with today's local date at midnight, so a date of today
            // passes, but a value carrying a time later than midnight today counts as in the
            // future.
            if (dto.DateOfBirth.Value > DateTime.Today)
                return BadRequest("Date of birth cannot be in the future.");

            var author = new Author
            {
                FullName = dto.FullName,
                Nationality = dto.Nationality,
                Biography = dto.Biography,
                DateOfBirth = dto.DateOfBirth
            };

            using var db = new LibraryDbContext();
            db.Authors.Add(author);
            // Saving assigns the database-generated AuthorId, which the response below reads.
            await db.SaveChangesAsync();

            // A newly created author has no books, so the total is set to 0 without querying.
            var resultDto = new AuthorDto
            {
                AuthorId = author.AuthorId,
                FullName = author.FullName,
                Nationality = author.Nationality,
                Biography = author.Biography,
                DateOfBirth = author.DateOfBirth,
                TotalBooksOwned = 0
            };

            return StatusCode(StatusCodes.Status201Created, resultDto);
        }

        // =====================================================================
        // PUT /api/authors/{id}
        // =====================================================================
        [HttpPut("{id}")]
        public async Task<ActionResult<AuthorDto>> UpdateAuthor(int id, [FromBody] AuthorUpdateDto dto)
        {
            using var db = new LibraryDbContext();
            // The author is looked up before the body is validated, so an unknown id yields 404
            // even when the date is invalid.
            var author = await db.Authors.Include(a => a.Books).FirstOrDefaultAsync(a => a.AuthorId == id);
            if (author == null) return NotFound();

            if (dto.DateOfBirth == null)
                return BadRequest("Date of birth is required.");

            if (dto.DateOfBirth.Value > DateTime.Today)
                return BadRequest("Date of birth cannot be in the future.");

            author.FullName = dto.FullName;
            author.Nationality = dto.Nationality;
            author.Biography = dto.Biography;
            author.DateOfBirth = dto.DateOfBirth;

            // The author is tracked by this context, so saving writes the assigned fields without
            // a separate update call.
            await db.SaveChangesAsync();

            var resultDto = new AuthorDto
            {
                AuthorId = author.AuthorId,
                FullName = author.FullName,
                Nationality = author.Nationality,
                Biography = author.Biography,
                DateOfBirth = author.DateOfBirth,
                TotalBooksOwned = author.Books.Sum(b => b.Quantity)
            };

            return Ok(resultDto);
        }

        // =====================================================================
        // DELETE /api/authors/{id}
        // =====================================================================
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteAuthor(int id)
        {
            using var db = new LibraryDbContext();
            // FindAsync looks the author up by primary key, and no books are loaded because none
            // are needed to delete.
            var author = await db.Authors.FindAsync(id);
            if (author == null) return NotFound();

            db.Authors.Remove(author);
            // The model configures cascade delete, so this author's books and those books' borrow
            // records are removed as well.
            await db.SaveChangesAsync();

            return NoContent();
        }

        // =====================================================================
        // GET /api/authors/top-borrowed?topN=5
        // =====================================================================
        [HttpGet("top-borrowed")]
        public async Task<ActionResult<IEnumerable<TopBorrowedAuthorDto>>> GetTopBorrowedAuthors([FromQuery] int topN = 5)
        {
            using var db = new LibraryDbContext();
            // Every borrow record is loaded with its book and author, and the grouping and ranking
            // below happen in memory.
            var borrowRecords = await db.BorrowRecords
                .Include(br => br.Book)
                .ThenInclude(b => b.Author)
                .ToListAsync();

            // Each record counts as one borrow, whether returned or not. Ties in count are ordered
            // by name ascending; with counts A=4, B=4 and C=2 and topN=2, the result is A then B.
            // A topN of zero or less returns an empty list.
            var result = borrowRecords
                .GroupBy(br => new 
                { 
                    br.Book.AuthorId, 
                    br.Book.Author!.FullName, 
                    br.Book.Author.Nationality 
                })
                .Select(g => new TopBorrowedAuthorDto
                {
                    AuthorId = g.Key.AuthorId,
                    AuthorFullName = g.Key.FullName,
                    Nationality = g.Key.Nationality,
                    TotalBorrows = g.Count()
                })
                .OrderByDescending(a => a.TotalBorrows)
                .ThenBy(a => a.AuthorFullName)
                .Take(topN);

            return Ok(result);
        }
    }
}
