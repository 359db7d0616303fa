/*
 * Represents one loan of a book to a borrower, with length limits from data annotations, UTC
 * timestamps and a status that starts as Active.
 */
using System.ComponentModel.DataAnnotations;

namespace LibraryAPI.Models;

public class BorrowRecord
{
    public int BorrowRecordId { get; set; }

    [Required]
    [MaxLength(150)]
    public string BorrowerName { get; set; } = string.Empty;

    [MaxLength(50)]
    public string? BorrowerIdNumber { get; set; }

    [MaxLength(255)]
    public string? BorrowerEmail { get; set; }

    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTime BorrowDate { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless assigned.
    /// </summary>
    public DateTime ExpectedReturnDate { get; set; }

    /// <summary>
    /// Nullable, so it stays null until a return date is assigned.
    /// </summary>
    public DateTime? ReturnDate { get; set; }

    public BorrowStatus Status { get; set; } = BorrowStatus.Active;

    [MaxLength(500)]
    public string? Notes { get; set; }

    // Foreign key
    public int BookId { get; set; }

    // Navigation
    public Book Book { get; set; } = null!;
}
