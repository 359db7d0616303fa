/*
 * Drives the borrow-record endpoints through the shared fixture: filtered listing, the derived
 * Status on a single record, the stock limit on borrowing, updates that return or move a loan,
 * deletion and the overdue report. Each test makes a new book through NewBookAsync and borrows
 * from it with past or future expected return dates to set up each case. Because the database is
 * shared by the whole collection, lookups and report checks are narrowed by book id.
 */
using System.Net;
using System.Net.Http.Json;
using LibraryAPI.DTOs;
using Xunit;

namespace LibraryAPI.Tests
{
    [Collection("LibraryApi")]
    public class BorrowRecordsTests
    {
        private readonly LibraryApiFixture api;

        public BorrowRecordsTests(LibraryApiFixture api) => this.api = api;

        /// <summary>
        /// Every call makes a new author and book with the same names, so tests must tell their
        /// books apart by BookId, not by title.
        /// </summary>
        private async Task<BookDto> NewBookAsync(int quantity = 1)
        {
            var author = await api.CreateAuthorAsync("Borrowed Author");
            return await api.CreateBookAsync(author.AuthorId, quantity, title: "Borrowed Book");
        }

        [Fact]
        public async Task ListAndSearchBorrowRecordsByBorrowerAndBook()
        {
            // A quantity of 2 lets both loans stand at once. With one copy, the second BorrowAsync
            // would fail.
            var book = await NewBookAsync(quantity: 2);
            // Both borrowers share a random 32-character lowercase hex id, so only the name filter
            // separates them.
            string idNumber = Guid.NewGuid().ToString("N");
            var wanted = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7), "Mary Shelley", idNumber);
            await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7), "Percy Shelley", idNumber);

            // The id number is sent in upper case and the name only as "mary". The test therefore
            // expects case-insensitive matching, with "Percy Shelley" excluded.
            var found = await api.Client.GetFromJsonAsync<List<BorrowRecordDto>>(
                $"/api/borrowrecords?borrowerName=mary&borrowerIdNumber={idNumber.ToUpper()}&bookId={book.BookId}");

            Assert.Equal(wanted.BorrowRecordId, Assert.Single(found!).BorrowRecordId);
            Assert.Equal(2, (await api.Client.GetFromJsonAsync<List<BorrowRecordDto>>($"/api/borrowrecords?bookId={book.BookId}"))!.Count);
        }

        [Fact]
        public async Task GetBorrowRecordWorksOutActiveOverdueAndReturnedNow()
        {
            // Three copies are needed because the first three loans are all active before the
            // return on the next line.
            var book = await NewBookAsync(quantity: 3);
            var active = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7));
            // The borrow is accepted even though its expected return date is already a day past.
            // That loan then reads as Overdue.
            var overdue = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(-1));
            var returned = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(-1));
            await api.ReturnAsync(returned);

            async Task<BorrowRecordDto> Get(BorrowRecordDto record) =>
                (await api.Client.GetFromJsonAsync<BorrowRecordDto>($"/api/borrowrecords/{record.BorrowRecordId}"))!;

            var fetched = await Get(active);
            Assert.Equal(("Active", "Borrowed Book", "Borrowed Author"), (fetched.Status, fetched.BookTitle, fetched.AuthorFullName));
            Assert.Equal("Overdue", (await Get(overdue)).Status);
            // The returned loan also has a past due date, but it must read Returned, not Overdue.
            Assert.Equal("Returned", (await Get(returned)).Status);
            // A missing record gives 404, relying on no record having id 999999.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/api/borrowrecords/999999")).StatusCode);
        }

        [Fact]
        public async Task BorrowBookReturns201UntilActiveBorrowsReachQuantity()
        {
            var book = await NewBookAsync(quantity: 1);

            // With one copy, the first borrow takes the only unit, so the second gets 400. An
            // unknown book id also gets 400, not 404.
            var first = await api.Client.PostAsJsonAsync("/api/borrowrecords",
                new { bookId = book.BookId, borrowerName = "First", expectedReturnDate = DateTime.Now.AddDays(7) });
            var second = await api.Client.PostAsJsonAsync("/api/borrowrecords",
                new { bookId = book.BookId, borrowerName = "Second", expectedReturnDate = DateTime.Now.AddDays(7) });
            var unknownBook = await api.Client.PostAsJsonAsync("/api/borrowrecords",
                new { bookId = 999999, borrowerName = "Nobody", expectedReturnDate = DateTime.Now.AddDays(7) });

            Assert.Equal(HttpStatusCode.Created, first.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, unknownBook.StatusCode);

            var record = await first.Content.ReadFromJsonAsync<BorrowRecordDto>();
            await api.ReturnAsync(record!);
            // After the first loan is returned, a copy is free again. This borrow must succeed, or
            // EnsureSuccessStatusCode throws and the test fails.
            await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7), "Second");
        }

        [Fact]
        public async Task UpdateBorrowRecordReturnsItKeepsItReturnedOnEditAndRejectsBothDatesAtOnce()
        {
            var book = await NewBookAsync();
            var record = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(-2), "Returner");
            string url = $"/api/borrowrecords/{record.BorrowRecordId}";

            // Setting a new expected return date and a return date in the same PUT must return
            // 400.
            var both = await api.Client.PutAsJsonAsync(url,
                new { borrowerName = "Returner", expectedReturnDate = DateTime.Now.AddDays(5), returnDate = DateTime.Now });
            var returned = await api.Client.PutAsJsonAsync(url, new { borrowerName = "Returner", returnDate = DateTime.Now });

            Assert.Equal(HttpStatusCode.BadRequest, both.StatusCode);
            Assert.Equal(HttpStatusCode.OK, returned.StatusCode);
            var fetched = await api.Client.GetFromJsonAsync<BorrowRecordDto>(url);
            Assert.Equal("Returned", fetched!.Status);
            Assert.NotNull(fetched.ReturnDate);

            // This edit leaves out returnDate. The record must still be Returned, with the same
            // ReturnDate as before.
            var edited = await api.Client.PutAsJsonAsync(url, new { borrowerName = "Returner", expectedReturnDate = DateTime.Now.AddDays(5) });
            Assert.Equal(HttpStatusCode.OK, edited.StatusCode);
            var afterEdit = await api.Client.GetFromJsonAsync<BorrowRecordDto>(url);
            Assert.Equal(("Returned", fetched.ReturnDate), (afterEdit!.Status, afterEdit.ReturnDate));
        }

        [Fact]
        public async Task MovingBorrowRecordToAnotherBookChecksThatBooksStock()
        {
            var book = await NewBookAsync();
            // fullBook's only copy is taken on the next line, while freeBook's copy stays
            // available.
            var fullBook = await NewBookAsync(quantity: 1);
            var freeBook = await NewBookAsync(quantity: 1);
            await api.BorrowAsync(fullBook.BookId, DateTime.Now.AddDays(7));
            var record = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7), "Mover");
            string url = $"/api/borrowrecords/{record.BorrowRecordId}";

            // Neither PUT carries an expected return date. Only the target book's stock decides
            // the outcome: 400 for the full book, 200 for the free one.
            var toFull = await api.Client.PutAsJsonAsync(url, new { bookId = fullBook.BookId, borrowerName = "Mover" });
            var toFree = await api.Client.PutAsJsonAsync(url, new { bookId = freeBook.BookId, borrowerName = "Mover" });

            Assert.Equal(HttpStatusCode.BadRequest, toFull.StatusCode);
            Assert.Equal(HttpStatusCode.OK, toFree.StatusCode);
            // The successful move must show in the record's BookId when it is fetched again.
            Assert.Equal(freeBook.BookId, (await api.Client.GetFromJsonAsync<BorrowRecordDto>(url))!.BookId);
        }

        [Fact]
        public async Task DeleteBorrowRecordRemovesIt()
        {
            var book = await NewBookAsync();
            var record = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(7));

            var response = await api.Client.DeleteAsync($"/api/borrowrecords/{record.BorrowRecordId}");

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/api/borrowrecords/{record.BorrowRecordId}")).StatusCode);
        }

        [Fact]
        public async Task OverdueReportListsUnreturnedPastDueRecordsWithDaysOverdue()
        {
            // Three copies so that all three loans can be open together before one is returned.
            var book = await NewBookAsync(quantity: 3);
            var overdue = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(-3));
            var returned = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(-3));
            var notDue = await api.BorrowAsync(book.BookId, DateTime.Now.AddDays(3));
            // After this return, only the first record is both unreturned and past due. The
            // not-due loan is also left out of the report.
            await api.ReturnAsync(returned);

            var report = await api.Client.GetFromJsonAsync<List<OverdueReportItemDto>>("/api/borrowrecords/overdue-report");

            // The report covers every test's rows, so it is filtered to this book, and exactly one
            // item must match.
            var ours = Assert.Single(report!, item => item.BookId == book.BookId);
            Assert.Equal(overdue.BorrowRecordId, ours.BorrowRecordId);
            // The due date was set three days back moments before the report was requested, so
            // three days overdue is expected.
            Assert.Equal(3, ours.DaysOverdue);
        }
    }
}
