/*
 * Integration tests for the author endpoints. They send real HTTP requests through the Client of a
 * shared LibraryApiFixture and build data with its author, book and borrow helpers. The LibraryApi
 * collection shares the fixture and its database, so the tests never assume an empty store: they
 * tag names with a fresh GUID and assert only on their own rows. Together they pin down search
 * matching, book counting, date-of-birth validation, cascading deletes and the ranking of the
 * most-borrowed authors.
 */
using System.Net;
using System.Net.Http.Json;
using LibraryAPI.DTOs;
using Xunit;

namespace LibraryAPI.Tests
{
    [Collection("LibraryApi")]
    public class AuthorsTests
    {
        private readonly LibraryApiFixture api;

        public AuthorsTests(LibraryApiFixture api) => this.api = api;

        [Fact]
        public async Task ListAndSearchAuthorsIgnoresCaseAndCountsBooksOwned()
        {
            // The "N" format gives 32 hex digits without hyphens, so the name matches only this
            // author and Assert.Single holds.
            string name = "Searchable " + Guid.NewGuid().ToString("N");
            var author = await api.CreateAuthorAsync(name, "Elbonian");
            await api.CreateBookAsync(author.AuthorId, quantity: 3);
            await api.CreateBookAsync(author.AuthorId, quantity: 2);

            // The name is sent upper-cased and the nationality as a lowercase fragment, so a match
            // shows that both filters ignore case and match substrings.
            var found = await api.Client.GetFromJsonAsync<List<AuthorDto>>(
                $"/api/authors?name={name.ToUpper()}&nationality=elbon");

            var only = Assert.Single(found!);
            Assert.Equal(author.AuthorId, only.AuthorId);
            // Two books with quantities 3 and 2 give 5, showing that the count sums copies rather
            // than counting the 2 books.
            Assert.Equal(5, only.TotalBooksOwned);
            // A nationality that does not match empties the result even though the name matches,
            // so the filters combine with AND.
            Assert.Empty((await api.Client.GetFromJsonAsync<List<AuthorDto>>($"/api/authors?name={name}&nationality=Martian"))!);
        }

        [Fact]
        public async Task GetAuthorReturnsItOr404()
        {
            var author = await api.CreateAuthorAsync("Viewed Author");

            var fetched = await api.Client.GetFromJsonAsync<AuthorDto>($"/api/authors/{author.AuthorId}");

            Assert.Equal("Viewed Author", fetched!.FullName);
            // Id 999999 is expected to be unused.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/api/authors/999999")).StatusCode);
        }

        [Fact]
        public async Task CreateAuthorReturns201()
        {
            var response = await api.Client.PostAsJsonAsync("/api/authors",
                new { fullName = "New Author", nationality = "Irish", dateOfBirth = "1882-02-02" });

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            var created = await response.Content.ReadFromJsonAsync<AuthorDto>();
            // The date sent as text comes back as midnight on that day.
            Assert.Equal(new DateTime(1882, 2, 2), (await api.Client.GetFromJsonAsync<AuthorDto>($"/api/authors/{created!.AuthorId}"))!.DateOfBirth);
        }

        [Fact]
        public async Task UpdateAuthorChangesIt()
        {
            var author = await api.CreateAuthorAsync("Old Name");

            var response = await api.Client.PutAsJsonAsync($"/api/authors/{author.AuthorId}",
                new { fullName = "New Name", nationality = "Welsh", dateOfBirth = "1960-05-05" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var fetched = await api.Client.GetFromJsonAsync<AuthorDto>($"/api/authors/{author.AuthorId}");
            Assert.Equal("New Name", fetched!.FullName);
            Assert.Equal("Welsh", fetched.Nationality);
        }

        [Fact]
        public async Task DateOfBirthMissingOrInFutureIsRejectedOnCreateAndUpdate()
        {
            var author = await api.CreateAuthorAsync("Dated Author");
            var missing = new { fullName = "Undated" };
            // Tomorrow's date counts as future, and the missing case simply omits dateOfBirth.
            var future = new { fullName = "Unborn", dateOfBirth = DateTime.Today.AddDays(1) };

            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PostAsJsonAsync("/api/authors", missing)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PostAsJsonAsync("/api/authors", future)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PutAsJsonAsync($"/api/authors/{author.AuthorId}", missing)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PutAsJsonAsync($"/api/authors/{author.AuthorId}", future)).StatusCode);
            // The rejected update requests left the stored name unchanged.
            Assert.Equal("Dated Author", (await api.Client.GetFromJsonAsync<AuthorDto>($"/api/authors/{author.AuthorId}"))!.FullName);
        }

        [Fact]
        public async Task DeleteAuthorRemovesItsBooksAndTheirBorrowRecords()
        {
            var author = await api.CreateAuthorAsync("Deleted Author");
            var book = await api.CreateBookAsync(author.AuthorId);
            var record = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7));

            var response = await api.Client.DeleteAsync($"/api/authors/{author.AuthorId}");

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/authors/{author.AuthorId}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/books/{book.BookId}")).StatusCode);
            // Deleting the author also removes its book and that book's borrow record.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/borrowrecords/{record.BorrowRecordId}")).StatusCode);
        }

        [Fact]
        public async Task TopBorrowedOrdersByBorrowsThenNameAndTakesTopN()
        {
            string tag = Guid.NewGuid().ToString("N");
            var busiest = await api.CreateAuthorAsync("B Busiest " + tag);
            var tiedLater = await api.CreateAuthorAsync("Z Tied " + tag);
            var tiedEarlier = await api.CreateAuthorAsync("A Tied " + tag);
            // Each author gets one book with exactly as many copies as borrows, so every borrow
            // passes the stock check.
            foreach (var (author, borrows) in new[] { (busiest, 3), (tiedLater, 2), (tiedEarlier, 2) })
            {
                var book = await api.CreateBookAsync(author.AuthorId, quantity: borrows);
                for (int i = 0; i < borrows; i++)
                    await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7));
            }

            // A large topN returns every author, and the tag then isolates this test's three
            // authors.
            var all = (await api.Client.GetFromJsonAsync<List<TopBorrowedAuthorDto>>("/api/authors/top-borrowed?topN=100000"))!;
            var ours = all.Where(a => a.AuthorFullName.EndsWith(tag)).ToList();
            var first = (await api.Client.GetFromJsonAsync<List<TopBorrowedAuthorDto>>("/api/authors/top-borrowed?topN=1"))!;

            // The tie at 2 borrows is broken by name in ascending order, so "A Tied" comes before
            // "Z Tied" even though it was created later.
            Assert.Equal(new[] { busiest.AuthorId, tiedEarlier.AuthorId, tiedLater.AuthorId }, ours.Select(a => a.AuthorId));
            Assert.Equal(new[] { 3, 2, 2 }, ours.Select(a => a.TotalBorrows));
            // topN=1 returns exactly the first entry of the full ranking.
            Assert.Equal(all[0].AuthorId, Assert.Single(first).AuthorId);
        }
    }
}
