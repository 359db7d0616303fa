/*
 * Exercises the books endpoints over HTTP against the shared running program: listing with
 * filters, fetching one book, creating, updating and deleting. Each test first makes its own
 * author and books through the fixture, then sends raw JSON bodies and checks status codes and the
 * returned BookDto fields. The database persists across tests in the collection, so the assertions
 * narrow results by the fresh author's id or by a new ISBN.
 */
using System.Net;
using System.Net.Http.Json;
using LibraryAPI.DTOs;
using Xunit;

namespace LibraryAPI.Tests
{
    /// <summary>
    /// Joining the "LibraryApi" collection gives this class the one fixture instance that the other
    /// test class also receives, so rows made here stay visible to those tests.
    /// </summary>
    [Collection("LibraryApi")]
    public class BooksTests
    {
        private readonly LibraryApiFixture api;

        public BooksTests(LibraryApiFixture api) => this.api = api;

        [Fact]
        public async Task ListAndSearchBooksByIsbnTitleGenreAndAuthor()
        {
            var author = await api.CreateAuthorAsync();
            // The wanted book and its sibling share the author and genre but differ in title and
            // ISBN, so only the combined filter can tell them apart.
            var wanted = await api.CreateBookAsync(author.AuthorId, genre: "Poetry", title: "Leaves of Grass");
            await api.CreateBookAsync(author.AuthorId, genre: "Poetry", title: "Other Leaves");

            // The title and genre values differ in case and are only fragments ("LEAVES OF"
            // against "Leaves of Grass", "poet" against "Poetry"). The test therefore expects
            // case-insensitive partial matching, with all four filters applied together so that
            // just one book is left.
            var found = await api.Client.GetFromJsonAsync<List<BookDto>>(
                $"/api/books?isbn={wanted.ISBN}&title=LEAVES OF&genre=poet&authorId={author.AuthorId}");

            Assert.Equal(wanted.BookId, Assert.Single(found!).BookId);
            // Filtering by the fresh author alone should return both books, because no other test
            // uses that author.
            Assert.Equal(2, (await api.Client.GetFromJsonAsync<List<BookDto>>($"/api/books?authorId={author.AuthorId}"))!.Count);
        }

        [Fact]
        public async Task GetBookReturnsItWithItsAuthorOr404()
        {
            var author = await api.CreateAuthorAsync("Book Viewer Author");
            var book = await api.CreateBookAsync(author.AuthorId, title: "Viewed Book");

            var fetched = await api.Client.GetFromJsonAsync<BookDto>($"/api/books/{book.BookId}");

            Assert.Equal("Viewed Book", fetched!.Title);
            Assert.Equal("Book Viewer Author", fetched.AuthorFullName);
            // The test relies on no book having id 999999 in a database that started empty.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/api/books/999999")).StatusCode);
        }

        [Fact]
        public async Task CreateBookStoresIsbnWithoutDashesAndSpaces()
        {
            var author = await api.CreateAuthorAsync();
            string isbn = LibraryApiFixture.NewIsbn();
            // This splits the 13 characters as 3, 5 and 5 with a dash and a space, e.g. "abc-defgh
            // ijklm". The response's ISBN must equal the unseparated value.
            string written = isbn[..3] + "-" + isbn[3..8] + " " + isbn[8..];

            var response = await api.Client.PostAsJsonAsync("/api/books",
                new { title = "Normalised", authorId = author.AuthorId, isbn = written, publishedYear = 2001, quantity = 1 });

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal(isbn, (await response.Content.ReadFromJsonAsync<BookDto>())!.ISBN);
        }

        [Fact]
        public async Task CreateBookRejectsNegativeQuantityMissingIsbnAndExistingIsbn()
        {
            var author = await api.CreateAuthorAsync();
            var existing = await api.CreateBookAsync(author.AuthorId);
            // A dash after the fourth character makes this string differ from the stored ISBN. It
            // is rejected as a duplicate only if separators are removed before the uniqueness
            // check.
            string existingWithDashes = existing.ISBN![..4] + "-" + existing.ISBN[4..];

            foreach (var body in new object[]
            {
                new { title = "Negative", authorId = author.AuthorId, isbn = LibraryApiFixture.NewIsbn(), quantity = -1 },
                new { title = "No ISBN", authorId = author.AuthorId, isbn = " ", quantity = 1 },
                new { title = "Duplicate", authorId = author.AuthorId, isbn = existingWithDashes, quantity = 1 }
            })
            {
                // Each body goes in its own POST, and every one must return 400.
                Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PostAsJsonAsync("/api/books", body)).StatusCode);
            }
        }

        [Fact]
        public async Task UpdateBookKeepsItsOwnIsbnButRejectsAnotherBooks()
        {
            var author = await api.CreateAuthorAsync();
            var book = await api.CreateBookAsync(author.AuthorId);
            var other = await api.CreateBookAsync(author.AuthorId);

            var renamed = await api.Client.PutAsJsonAsync($"/api/books/{book.BookId}",
                new { title = "Renamed", authorId = author.AuthorId, isbn = book.ISBN, publishedYear = 1999, quantity = 4 });
            // The second PUT carries the same title and quantity but another book's ISBN.
            var taken = await api.Client.PutAsJsonAsync($"/api/books/{book.BookId}",
                new { title = "Renamed", authorId = author.AuthorId, isbn = other.ISBN, quantity = 4 });

            Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
            var fetched = await api.Client.GetFromJsonAsync<BookDto>($"/api/books/{book.BookId}");
            // The tuple shows that the first update was saved and that the rejected second one
            // left the ISBN unchanged.
            Assert.Equal(("Renamed", 4, book.ISBN), (fetched!.Title, fetched.Quantity, fetched.ISBN));
        }

        [Fact]
        public async Task ClassicsBookKeepsItsAuthorWhileBorrowed()
        {
            var author = await api.CreateAuthorAsync();
            var newAuthor = await api.CreateAuthorAsync();
            var classic = await api.CreateBookAsync(author.AuthorId, genre: "Classics");
            var novel = await api.CreateBookAsync(author.AuthorId, genre: "Novel");
            var record = await api.BorrowAsync(classic.BookId, DateTime.Now.AddDays(7));
            await api.BorrowAsync(novel.BookId, DateTime.Now.AddDays(7));
            // Builds an update that keeps the book's title, genre and ISBN but moves it to the
            // second author.
            object Moved(BookDto book) => new { title = book.Title, authorId = newAuthor.AuthorId, genre = book.Genre, isbn = book.ISBN, quantity = 1 };

            // While its copy is on loan, only the Classics book refuses a change of author. The
            // Novel book with an active borrow may change.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PutAsJsonAsync($"/api/books/{classic.BookId}", Moved(classic))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.Client.PutAsJsonAsync($"/api/books/{novel.BookId}", Moved(novel))).StatusCode);

            await api.ReturnAsync(record);
            // After the return, the same move on the Classics book succeeds.
            Assert.Equal(HttpStatusCode.OK, (await api.Client.PutAsJsonAsync($"/api/books/{classic.BookId}", Moved(classic))).StatusCode);
        }

        [Fact]
        public async Task DeleteBookRemovesItsBorrowRecords()
        {
            var author = await api.CreateAuthorAsync();
            var book = await api.CreateBookAsync(author.AuthorId);
            var record = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7));

            var response = await api.Client.DeleteAsync($"/api/books/{book.BookId}");

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/books/{book.BookId}")).StatusCode);
            // Deleting the book must also remove its borrow record, so that record's id then gives
            // 404.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/borrowrecords/{record.BorrowRecordId}")).StatusCode);
        }
    }
}
