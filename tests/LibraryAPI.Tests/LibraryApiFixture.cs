/*
 * Runs the real program in-process through WebApplicationFactory and exposes its HttpClient, plus
 * helpers that POST or PUT JSON and hand back the parsed DTO. xUnit builds one instance for the
 * "LibraryApi" collection, passes it to every test class in that collection and disposes it after
 * they finish. Each helper calls EnsureSuccessStatusCode, so a failed setup request throws at once
 * instead of surfacing as a confusing later assertion.
 */
using System.Net.Http.Json;
using LibraryAPI.DTOs;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace LibraryAPI.Tests
{
    // Starts the program once over an empty library.db (in the tests' output folder, the
    // working directory of the run) and makes the rows that a test needs through the API.
    public class LibraryApiFixture : IDisposable
    {
        private readonly WebApplicationFactory<Program> factory;

        public HttpClient Client { get; }

        public LibraryApiFixture()
        {
            // File.Delete does not throw when the file is absent. The deletion must come before
            // the factory exists, so the program opens a fresh file.
            File.Delete("library.db");
            factory = new WebApplicationFactory<Program>();
            Client = factory.CreateClient();
        }

        /// <summary>
        /// The first 13 of the GUID's 32 hex characters. These are random per call, so tests get
        /// ISBNs that don't clash with rows left by earlier tests.
        /// </summary>
        public static string NewIsbn() => Guid.NewGuid().ToString("N")[..13];

        public async Task<AuthorDto> CreateAuthorAsync(string fullName = "Test Author", string? nationality = null)
        {
            var response = await Client.PostAsJsonAsync("/api/authors",
                new { fullName, nationality, dateOfBirth = new DateTime(1950, 1, 1) });
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<AuthorDto>())!;
        }

        /// <summary>
        /// Each call gets a new ISBN, so books made here never trip the duplicate-ISBN check.
        /// </summary>
        public async Task<BookDto> CreateBookAsync(int authorId, int quantity = 1, string? genre = null, string title = "Test Book")
        {
            var response = await Client.PostAsJsonAsync("/api/books",
                new { title, authorId, genre, isbn = NewIsbn(), publishedYear = 2000, quantity });
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<BookDto>())!;
        }

        public async Task<BorrowRecordDto> BorrowAsync(int bookId, DateTime expectedReturnDate, string borrowerName = "Test Borrower", string? borrowerIdNumber = null)
        {
            var response = await Client.PostAsJsonAsync("/api/borrowrecords",
                new { bookId, borrowerName, borrowerIdNumber, expectedReturnDate });
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<BorrowRecordDto>())!;
        }

        /// <summary>
        /// Marks the loan returned as of now, sending back the record's borrower name along with
        /// the return date.
        /// </summary>
        public async Task ReturnAsync(BorrowRecordDto record)
        {
            var response = await Client.PutAsJsonAsync($"/api/borrowrecords/{record.BorrowRecordId}",
                new { borrowerName = record.BorrowerName, returnDate = DateTime.Now });
            response.EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            // The client is disposed before the factory that created it.
            Client.Dispose();
            factory.Dispose();
        }
    }

    /// <summary>
    /// Marker class that binds the collection name used by the test classes to this fixture type.
    /// </summary>
    [CollectionDefinition("LibraryApi")]
    public class LibraryApiCollection : ICollectionFixture<LibraryApiFixture>
    {
    }
}
