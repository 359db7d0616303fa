/*
 * Serves borrow records over HTTP, and each action opens and disposes its own LibraryDbContext.
 * Availability is not stored: a book can be lent while its count of records with no ReturnDate
 * stays below its Quantity. That check runs on create and whenever an update moves a record to
 * another book. The status shown to clients is recomputed from the dates by MapBorrowRecordToDto
 * using local time. The overdue report applies the same rule: no return date and a due date
 * already past.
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
    public partial class BorrowRecordsController : ControllerBase
    {
        // =====================================================================
        // GET /api/borrowrecords?borrowerName=...&borrowerIdNumber=...&bookId=...
        // =====================================================================
        [HttpGet]
        public async Task<ActionResult<IEnumerable<BorrowRecordDto>>> GetBorrowRecords([FromQuery] BorrowRecordFilterParams filters)
        {
            // Made with the parameterless constructor and disposed when the action ends; every
            // action below follows the same pattern.
            using var db = new LibraryDbContext();
            var query = db.BorrowRecords
                .Include(br => br.Book)
                .ThenInclude(b => b.Author)
                .AsQueryable();

            if (!string.IsNullOrWhiteSpace(filters.BorrowerName))
            {
                // Lowercasing both sides gives a case-insensitive substring match, so "ann" finds
                // "Joanne".
                string nameLower = filters.BorrowerName.ToLower();
                query = query.Where(br => br.BorrowerName.ToLower().Contains(nameLower));
            }

            if (!string.IsNullOrWhiteSpace(filters.BorrowerIdNumber))
            {
                string idLower = filters.BorrowerIdNumber.ToLower();
                // Records with no ID number are dropped whenever this filter is used.
                query = query.Where(br => br.BorrowerIdNumber != null && br.BorrowerIdNumber.ToLower().Contains(idLower));
            }

            if (filters.BookId.HasValue)
            {
                query = query.Where(br => br.BookId == filters.BookId.Value);
            }

            // Loaded before mapping so the status is computed in memory. No ordering is applied,
            // so the database decides the order.
            var records = await query.ToListAsync();
            // One timestamp for the whole list means every record's status is judged at the same
            // moment.
            var now = DateTime.Now;
            // Select is deferred and runs while the response is written, after the context is
            // disposed. It only reads records, books and authors that are already loaded.
            var dtos = records.Select(br => MapBorrowRecordToDto(br, now));

            return Ok(dtos);
        }

        // =====================================================================
        // GET /api/borrowrecords/{id}
        // =====================================================================
        [HttpGet("{id}")]
        public async Task<ActionResult<BorrowRecordDto>> GetBorrowRecord(int id)
        {
            using var db = new LibraryDbContext();
            var record = await db.BorrowRecords
                .Include(br => br.Book)
                .ThenInclude(b => b.Author)
                .FirstOrDefaultAsync(br => br.BorrowRecordId == id);

            if (record == null) return NotFound();

            // The DTO converts to ActionResult and is sent as 200.
            return MapBorrowRecordToDto(record, DateTime.Now);
        }

        // =====================================================================
        // POST /api/borrowrecords
        // =====================================================================
        [HttpPost]
        public async Task<ActionResult<BorrowRecordDto>> CreateBorrowRecord([FromBody] BorrowRecordCreateDto dto)
        {
            using var db = new LibraryDbContext();
            var book = await db.Books.FindAsync(dto.BookId);
            if (book == null) return BadRequest("Book not found.");

            // Check inventory
            int activeBorrowsCount = await db.BorrowRecords
                .CountAsync(br => br.BookId == dto.BookId && br.ReturnDate == null);

            if (activeBorrowsCount >= book.Quantity)
            {
                return BadRequest($"Out of stock. Total copies owned: {book.Quantity}. Active borrowed: {activeBorrowsCount}.");
            }

            // The server sets BorrowDate in local time and ReturnDate stays null, so the record
            // counts as unreturned from this point on.
            var record = new BorrowRecord
            {
                BookId = dto.BookId,
                BorrowerName = dto.BorrowerName,
                BorrowerIdNumber = dto.BorrowerIdNumber,
                BorrowerEmail = dto.BorrowerEmail,
                BorrowDate = DateTime.Now,
                ExpectedReturnDate = dto.ExpectedReturnDate,
                Status = BorrowStatus.Active
            };

            db.BorrowRecords.Add(record);
            await db.SaveChangesAsync();
            // Book and Author are loaded explicitly after saving because the mapper reads the
            // title and the author name.
            await db.Entry(record).Reference(br => br.Book).LoadAsync();
            if (record.Book != null)
            {
                await db.Entry(record.Book).Reference(b => b.Author).LoadAsync();
            }

            // Sends 201 with the DTO but, unlike CreatedAtAction, without a Location header.
            return StatusCode(StatusCodes.Status201Created, MapBorrowRecordToDto(record, DateTime.Now));
        }

        // =====================================================================
        // PUT /api/borrowrecords/{id}
        // =====================================================================
        [HttpPut("{id}")]
        public async Task<ActionResult<BorrowRecordDto>> UpdateBorrowRecord(int id, [FromBody] BorrowRecordUpdateDto dto)
        {
            using var db = new LibraryDbContext();
            var record = await db.BorrowRecords
                .Include(br => br.Book)
                .ThenInclude(b => b.Author)
                .FirstOrDefaultAsync(br => br.BorrowRecordId == id);

            if (record == null) return NotFound();

            // A null BookId keeps the record on its current book.
            int newBookId = dto.BookId ?? record.BookId;

            // The stock check runs only when the record moves to another book; the record being
            // moved is not yet counted there.
            if (newBookId != record.BookId)
            {
                var newBook = await db.Books.FindAsync(newBookId);
                if (newBook == null) return BadRequest("New book not found.");

                int activeBorrowsInNewBook = await db.BorrowRecords
                    .CountAsync(br => br.BookId == newBookId && br.ReturnDate == null);

                if (activeBorrowsInNewBook >= newBook.Quantity)
                {
                    return BadRequest($"The new book is out of stock. Total copies: {newBook.Quantity}, active borrowed: {activeBorrowsInNewBook}.");
                }
            }

            // A request that sets both a new expected date and a final return date is refused
            // before anything has been changed.
            if (dto.ExpectedReturnDate.HasValue && dto.ReturnDate.HasValue)
            {
                return BadRequest("Both Expected Return Date and Final Return Date cannot be modified at the same time.");
            }

            // Borrower fields are replaced unconditionally, so leaving them out clears them: the
            // name becomes an empty string, and the ID number and email become null.
            record.BookId = newBookId;
            record.BorrowerName = dto.BorrowerName;
            record.BorrowerIdNumber = dto.BorrowerIdNumber;
            record.BorrowerEmail = dto.BorrowerEmail;
            
            if (dto.ExpectedReturnDate.HasValue)
                record.ExpectedReturnDate = dto.ExpectedReturnDate.Value;
            
            // A supplied ReturnDate closes the record; a null ReturnDate leaves any stored one in
            // place.
            if (dto.ReturnDate.HasValue)
            {
                record.ReturnDate = dto.ReturnDate.Value;
                record.Status = BorrowStatus.Returned;
            }
            else if (record.ReturnDate == null)
            {
                // For a record that is still unreturned, the status is recomputed from local time
                // and becomes Overdue only when now is strictly past the expected date. A returned
                // record that receives no ReturnDate keeps its status.
                record.Status = DateTime.Now > record.ExpectedReturnDate 
                    ? BorrowStatus.Overdue 
                    : BorrowStatus.Active;
            }

            await db.SaveChangesAsync();
            // Reloaded after saving because BookId may have changed, and the mapper needs the new
            // book's title and author.
            await db.Entry(record).Reference(br => br.Book).LoadAsync();
            if (record.Book != null)
            {
                await db.Entry(record.Book).Reference(b => b.Author).LoadAsync();
            }

            return Ok(MapBorrowRecordToDto(record, DateTime.Now));
        }

        // =====================================================================
        // DELETE /api/borrowrecords/{id}
        // =====================================================================
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteBorrowRecord(int id)
        {
            using var db = new LibraryDbContext();
            // No stock is adjusted, because availability is counted from the records; deleting an
            // unreturned record frees its copy at once.
            var record = await db.BorrowRecords.FindAsync(id);
            if (record == null) return NotFound();

            db.BorrowRecords.Remove(record);
            await db.SaveChangesAsync();

            return NoContent();
        }

        // =====================================================================
        // GET /api/borrowrecords/overdue-report
        // =====================================================================
        [HttpGet("overdue-report")]
        public async Task<ActionResult<IEnumerable<OverdueReportItemDto>>> GetOverdueReport()
        {
            using var db = new LibraryDbContext();
            // Local time, matching the BorrowDate that CreateBorrowRecord stores.
            var now = DateTime.Now;

            var overdueRecords = await db.BorrowRecords
                .Include(br => br.Book)
                .ThenInclude(b => b.Author)
                .AsNoTracking()
                .Where(br => br.ReturnDate == null && br.ExpectedReturnDate < now)
                .ToListAsync();

            // Projected in memory with no ordering, and a missing author becomes "Unknown".
            // DaysOverdue uses Math.Round's default to-even rule, so 2.5 days gives 2, 2.6 gives
            // 3, and anything up to half a day gives 0.
            var report = overdueRecords.Select(br => new OverdueReportItemDto
            {
                BorrowRecordId = br.BorrowRecordId,
                BorrowerName = br.BorrowerName,
                BorrowerEmail = br.BorrowerEmail,
                BookId = br.BookId,
                BookTitle = br.Book.Title,
                AuthorFullName = br.Book.Author?.FullName ?? "Unknown",
                Genre = br.Book.Genre,
                BorrowDate = br.BorrowDate,
                DueDate = br.ExpectedReturnDate,
                DaysOverdue = (int)Math.Round((now - br.ExpectedReturnDate).TotalDays)
            });

            return Ok(report);
        }
    }
}
