/*
 * Serves borrow records over HTTP through a DbContext injected per request, and keeps each book's
 * AvailableCopies counter in step with those records. Creating a record takes a copy and a change
 * to Returned gives one back. Reopening a returned record takes a copy again. Deletion is refused
 * while a record is still Active or Overdue, so the counter never needs adjusting there. Reads
 * load the book and its author because the DTOs carry the title, ISBN and author name. The overdue
 * report lists late records and also stores the Overdue status on those still marked Active.
 */
using LibraryAPI.Data;
using LibraryAPI.DTOs;
using LibraryAPI.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LibraryAPI.Controllers;

/// <summary>
/// Attribute routing makes the base path api/BorrowRecords, taken from the class name without the
/// Controller suffix.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class BorrowRecordsController : ControllerBase
{
    /// <summary>
    /// Entities loaded through this context are tracked, so changing a loaded book or record and
    /// then calling SaveChangesAsync writes the change.
    /// </summary>
    private readonly LibraryDbContext _context;

    public BorrowRecordsController(LibraryDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns all borrow records. Supports filtering by borrower, book, status, and due date.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<BorrowRecordDto>>> GetBorrowRecords(
        [FromQuery] BorrowRecordFilterParams filters)
    {
        var query = _context.BorrowRecords
            .Include(br => br.Book)
                .ThenInclude(b => b.Author)
            .AsQueryable();

        // Each filter below narrows the same query, so the filters combine with AND. A text filter
        // that is null or only whitespace is skipped.
        if (!string.IsNullOrWhiteSpace(filters.BorrowerName))
            query = query.Where(br => br.BorrowerName.Contains(filters.BorrowerName));

        if (!string.IsNullOrWhiteSpace(filters.BorrowerEmail))
            query = query.Where(br => br.BorrowerEmail.Contains(filters.BorrowerEmail));

        if (filters.BookId.HasValue)
            query = query.Where(br => br.BookId == filters.BookId.Value);

        if (filters.Status.HasValue)
            query = query.Where(br => br.Status == filters.Status.Value);

        // Both date bounds are inclusive and compare full timestamps, so a BorrowDateTo at
        // midnight leaves out records borrowed later that same day.
        if (filters.BorrowDateFrom.HasValue)
            query = query.Where(br => br.BorrowDate >= filters.BorrowDateFrom.Value);

        if (filters.BorrowDateTo.HasValue)
            query = query.Where(br => br.BorrowDate <= filters.BorrowDateTo.Value);

        // Only an explicit true filters here; false or a missing value does not limit the list to
        // records that are on time. Late means still Active or Overdue with a DueDate before the
        // current UTC time, so Returned records never match.
        if (filters.IsOverdue == true)
            query = query.Where(br => (br.Status == BorrowStatus.Active || br.Status == BorrowStatus.Overdue) && br.DueDate < DateTime.UtcNow);

        // Newest borrowings come first. Status is sent as the enum name, and AuthorFullName joins
        // the first and last name with one space.
        var records = await query
            .OrderByDescending(br => br.BorrowDate)
            .Select(br => new BorrowRecordDto
            {
                Id = br.Id,
                BorrowerName = br.BorrowerName,
                BorrowerEmail = br.BorrowerEmail,
                BorrowDate = br.BorrowDate,
                DueDate = br.DueDate,
                ReturnDate = br.ReturnDate,
                Status = br.Status.ToString(),
                Notes = br.Notes,
                BookId = br.BookId,
                BookTitle = br.Book.Title,
                BookISBN = br.Book.ISBN,
                AuthorFullName = br.Book.Author.FirstName + " " + br.Book.Author.LastName
            })
            .ToListAsync();

        return Ok(records);
    }

    /// <summary>
    /// Returns a specific borrow record by its ID.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<BorrowRecordDto>> GetBorrowRecord(int id)
    {
        // Book and Author are loaded because MapToDto reads the title, ISBN and author names
        // through them.
        var record = await _context.BorrowRecords
            .Include(br => br.Book)
                .ThenInclude(b => b.Author)
            .FirstOrDefaultAsync(br => br.Id == id);

        if (record == null)
            return NotFound(new { message = $"Borrow record with ID {id} not found." });

        return Ok(MapToDto(record));
    }

    /// <summary>
    /// Creates a new borrow record for a book. Decreases the book's available copies.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<BorrowRecordDto>> CreateBorrowRecord(
        [FromBody] BorrowRecordCreateDto dto)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // The due date must be strictly later than the borrow date, so an equal date is also
        // rejected.
        if (dto.DueDate <= dto.BorrowDate)
            return BadRequest(new { message = "Due date must be after borrow date." });

        var book = await _context.Books
            .Include(b => b.Author)
            .FirstOrDefaultAsync(b => b.Id == dto.BookId);

        // A missing book gives 400 rather than 404, because the id came in the body and not in the
        // route.
        if (book == null)
            return BadRequest(new { message = $"Book with ID {dto.BookId} does not exist." });

        // Zero or fewer copies left gives 409 Conflict, and nothing is changed.
        if (book.AvailableCopies <= 0)
            return Conflict(new { message = $"No available copies of '{book.Title}' at the moment." });

        // The book is tracked, so this decrement is written by the same SaveChangesAsync call that
        // inserts the record. With 1 copy left the book drops to 0, and the next request gets the
        // conflict above.
        book.AvailableCopies--;

        // New records always start Active with no ReturnDate.
        var record = new BorrowRecord
        {
            BorrowerName = dto.BorrowerName,
            BorrowerEmail = dto.BorrowerEmail,
            BorrowDate = dto.BorrowDate,
            DueDate = dto.DueDate,
            Notes = dto.Notes,
            Status = BorrowStatus.Active,
            BookId = dto.BookId
        };

        _context.BorrowRecords.Add(record);
        // After saving, record.Id holds the key the database generated, which the Location header
        // below needs.
        await _context.SaveChangesAsync();
        // Attaches the book already loaded with its author, so MapToDto can read the title, ISBN
        // and author names.
        record.Book = book;

        // Answers 201 with a Location header pointing at GetBorrowRecord for the new id.
        return CreatedAtAction(nameof(GetBorrowRecord), new { id = record.Id }, MapToDto(record));
    }

    /// <summary>
    /// Updates a borrow record. Returns a book's stock when the record is marked as returned.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<ActionResult<BorrowRecordDto>> UpdateBorrowRecord(
        int id, [FromBody] BorrowRecordUpdateDto dto)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        var record = await _context.BorrowRecords
            .Include(br => br.Book)
                .ThenInclude(b => b.Author)
            .FirstOrDefaultAsync(br => br.Id == id);

        if (record == null)
            return NotFound(new { message = $"Borrow record with ID {id} not found." });

        // Captured before the record is overwritten below, so the requested status can be compared
        // with the stored one.
        var previousStatus = record.Status;

        // Handle return: auto-set return date if not provided
        if (dto.Status == BorrowStatus.Returned && dto.ReturnDate == null)
            dto.ReturnDate = record.ReturnDate ?? DateTime.UtcNow;

        // Return the book's copy when transitioning from Active/Overdue to Returned
        if (previousStatus != BorrowStatus.Returned && dto.Status == BorrowStatus.Returned)
        {
            // A change from Returned to Returned matches neither branch, so repeating a return
            // never adds a second copy.
            record.Book.AvailableCopies++;
        }
        // Re-open a returned record (move back to Active/Overdue)
        else if (previousStatus == BorrowStatus.Returned && dto.Status != BorrowStatus.Returned)
        {
            // Reopening needs a free copy. This exit comes before any SaveChangesAsync, so the
            // record and the counter stay as they were.
            if (record.Book.AvailableCopies <= 0)
                return Conflict(new { message = "Cannot reopen borrow record: no available copies." });
            record.Book.AvailableCopies--;
        }

        // Each listed field is replaced from the body; an update never changes BorrowDate or
        // BookId.
        record.BorrowerName = dto.BorrowerName;
        record.BorrowerEmail = dto.BorrowerEmail;
        record.DueDate = dto.DueDate;
        record.ReturnDate = dto.ReturnDate;
        record.Status = dto.Status;
        record.Notes = dto.Notes;

        // One save writes both the record's fields and any change to the book's counter.
        await _context.SaveChangesAsync();
        return Ok(MapToDto(record));
    }

    /// <summary>
    /// Deletes a borrow record. Only returned records may be deleted.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteBorrowRecord(int id)
    {
        var record = await _context.BorrowRecords
            .Include(br => br.Book)
            .FirstOrDefaultAsync(br => br.Id == id);

        if (record == null)
            return NotFound(new { message = $"Borrow record with ID {id} not found." });

        // Only records that are neither Active nor Overdue can be deleted. A returned record
        // already gave its copy back, so deleting it leaves AvailableCopies untouched.
        if (record.Status == BorrowStatus.Active || record.Status == BorrowStatus.Overdue)
            return Conflict(new { message = "Cannot delete an active or overdue borrow record. Mark it as returned first." });

        _context.BorrowRecords.Remove(record);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Returns a report of all overdue borrow records, sorted by days overdue.
    /// </summary>
    [HttpGet("overdue-report")]
    public async Task<ActionResult<IEnumerable<OverdueReportItemDto>>> GetOverdueReport()
    {
        // Taken once so that the filter, the ordering and the day counts all use the same moment.
        var now = DateTime.UtcNow;

        // Longest overdue comes first. DaysOverdue truncates through the int cast, so 2.9 days
        // late shows as 2, and anything under a day late shows as 0.
        var overdueRecords = await _context.BorrowRecords
            .Include(br => br.Book)
                .ThenInclude(b => b.Author)
            .Where(br => (br.Status == BorrowStatus.Active || br.Status == BorrowStatus.Overdue) && br.DueDate < now)
            .OrderByDescending(br => (now - br.DueDate).TotalDays)
            .Select(br => new OverdueReportItemDto
            {
                BorrowRecordId = br.Id,
                BorrowerName = br.BorrowerName,
                BorrowerEmail = br.BorrowerEmail,
                BorrowDate = br.BorrowDate,
                DueDate = br.DueDate,
                DaysOverdue = (int)(now - br.DueDate).TotalDays,
                BookTitle = br.Book.Title,
                BookISBN = br.Book.ISBN,
                AuthorFullName = br.Book.Author.FirstName + " " + br.Book.Author.LastName
            })
            .ToListAsync();

        // Persist overdue status for records found overdue but not yet updated
        var ids = overdueRecords.Select(r => r.BorrowRecordId).ToList();
        // A second query picks out the listed records still stored as Active; records already
        // marked Overdue are left alone.
        var toUpdate = _context.BorrowRecords
            .Where(br => ids.Contains(br.Id) && br.Status == BorrowStatus.Active)
            .ToList();

        foreach (var r in toUpdate)
            r.Status = BorrowStatus.Overdue;

        // Saves only when a status changed, so this GET writes to the database only for newly late
        // records.
        if (toUpdate.Count > 0)
            await _context.SaveChangesAsync();

        // The report was projected before the status update and has no status field, so the
        // response is the same either way.
        return Ok(overdueRecords);
    }

    // ─── Mapping Helper ──────────────────────────────────────────────────────

    private static BorrowRecordDto MapToDto(BorrowRecord br) => new()
    {
        Id = br.Id,
        BorrowerName = br.BorrowerName,
        BorrowerEmail = br.BorrowerEmail,
        BorrowDate = br.BorrowDate,
        DueDate = br.DueDate,
        ReturnDate = br.ReturnDate,
        Status = br.Status.ToString(),
        Notes = br.Notes,
        BookId = br.BookId,
        BookTitle = br.Book.Title,
        BookISBN = br.Book.ISBN,
        AuthorFullName = br.Book.Author.FirstName + " " + br.Book.Author.LastName
    };
}
