/*
 * Runs the booking flow against a fresh test shop database: taking a booking with or without an
 * advance, lifting it into a sale through a till, cancelling, and deleting a lifting sale. Both
 * tests switch bookings on in settings before using BookingService. Each lift goes through a
 * PosTill that has the customer selected and the booking picked before products go on the cart.
 * Admin, AddProduct and AddCustomer come from SellingTests through the static using.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Tests.Data;
using static QuavaRix.Tests.Domain.SellingTests;

namespace QuavaRix.Tests.Domain;

public sealed class SellingBookingTests
{
    [Fact]
    public void A_booking_taken_with_an_advance_is_lifted_into_a_sale_and_another_is_cancelled()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        Customer ali = AddCustomer(db, "Ali Raza");
        new SettingsRepository(db).Set(SettingKeys.BookingsEnabled, "true");
        var bookings = new BookingService(db);

        // As BookingsViewModel takes it: five bags locked at 140, 200 paid now.
        BookingTaken taken = bookings.Take(Admin, Permissions.BuiltIn,
            new BookingForm(ali.Id, [new BookingFormLine(urea, 5m, 140m)], 200m));
        // The 200 advance is held on the booking and credited to the customer, so the balance goes
        // to -200 before anything is sold.
        Assert.Equal(200m, taken.Booking.AdvanceHeld);
        Assert.Equal(-200m, new CustomerRepository(db).GetById(ali.Id)!.Balance);

        // As PosBackend.Lift: the till picks the booking and sells three of the five bags on credit.
        var till = new PosTill();
        till.Open(null);
        till.SelectCustomer(new CustomerRepository(db).GetById(ali.Id)!);
        BookingRules.Pick(till, new BookingRepository(db).OpenForCustomer(ali.Id).Single());
        till.Cart.AddProduct(new ProductRepository(db).GetById(urea)!, 3m);
        LiftResult lifted = bookings.Lift(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None);

        // Worked through: 3 × 140 = 420 at the locked price rather than the product's 150, and 2
        // of the 5 bags stay owed. Stock falls from 10 to 7 only now, so taking the booking did
        // not move stock. The balance is -200 + 420 = 220.
        Assert.Equal(420m, lifted.Sale!.Total);
        Assert.Equal(2m, lifted.Booking!.Items.Single().RemainingQuantity);
        Assert.Equal(7m, new ProductRepository(db).GetById(urea)!.Quantity);
        Assert.Equal(220m, new CustomerRepository(db).GetById(ali.Id)!.Balance);

        // A second booking with no advance, used only to check that Cancel returns true and the
        // stored status becomes Cancelled.
        BookingTaken other = bookings.Take(Admin, Permissions.BuiltIn,
            new BookingForm(ali.Id, [new BookingFormLine(urea, 1m, 150m)], 0m));
        Assert.True(bookings.Cancel(Admin, Permissions.BuiltIn, other.Booking.Id));
        Assert.Equal("Cancelled", new BookingRepository(db).GetById(other.Booking.Id)!.Status);
    }
    [Fact]
    public void Deleting_a_lifting_sale_the_booking_capped_puts_back_only_what_it_handed_over()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        Customer ali = AddCustomer(db, "Ali Raza");
        var settings = new SettingsRepository(db);
        settings.Set(SettingKeys.BookingsEnabled, "true");
        settings.Set("delete_sale_enabled", "true");
        var bookings = new BookingService(db);
        BookingTaken taken = bookings.Take(Admin, Permissions.BuiltIn,
            new BookingForm(ali.Id, [new BookingFormLine(urea, 5m, 140m)], 0m));

        // Three bags lifted, then four more: the booking counts only the two it still owed.
        Sale Lift(decimal bags)
        {
            // Each lift builds a fresh till and re-reads the booking by id, so the second lift
            // sees the quantity the first one already took.
            var till = new PosTill();
            till.Open(null);
            till.SelectCustomer(new CustomerRepository(db).GetById(ali.Id)!);
            BookingRules.Pick(till, new BookingRepository(db).GetById(taken.Booking.Id)!);
            till.Cart.AddProduct(new ProductRepository(db).GetById(urea)!, bags);
            return bookings.Lift(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;
        }
        Lift(3m);
        Sale second = Lift(4m);
        // LiftedQuantity stops at the booked 5: 3 from the first sale plus the 2 still owed from
        // the second sale's 4.
        Assert.Equal(5m, new BookingRepository(db).GetById(taken.Booking.Id)!.Items.Single().LiftedQuantity);

        Assert.True(new SaleService(db).Delete(Admin, Permissions.BuiltIn, second.Id));

        Booking after = new BookingRepository(db).GetById(taken.Booking.Id)!;
        // Deleting the second sale takes back only its 2 booked bags, 5 - 2 = 3, and a booking
        // that owes bags again reads as Open.
        Assert.Equal((3m, "Open"), (after.Items.Single().LiftedQuantity, after.Status));
    }
}
