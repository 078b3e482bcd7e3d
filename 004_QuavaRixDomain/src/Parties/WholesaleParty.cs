/*
 * Puts shops and suppliers into one shape so wholesale code can handle either, tagging each with
 * its type constant.
 */
using System.Linq;
using QuavaRix.Core;

namespace QuavaRix.Domain.Parties;

public sealed record WholesaleParty(
    string Type,
    long Id,
    string Name,
    string Phone,
    string Address,
    decimal Balance,
    decimal CreditLimit)
{
    public const string ShopType = "shop";
    public const string SupplierType = "supplier";

    public static WholesaleParty FromShop(Shop shop) => new(
        ShopType,
        shop.Id,
        shop.ShopName,
        shop.Phone,
        string.Join(", ", new[] { shop.Area, shop.City }.Where(p => !DartText.IsBlank(p))),
        shop.Balance,
        shop.CreditLimit);

    public static WholesaleParty FromSupplier(Supplier supplier) => new(
        SupplierType,
        supplier.Id,
        supplier.CompanyName,
        supplier.Phone,
        supplier.City,
        -supplier.Balance,
        0);

    public bool IsSupplier => Type == SupplierType;
    public string Noun => IsSupplier ? SupplierType : ShopType;
    public bool IsHighRisk => CreditLimit > 0 && Balance >= CreditLimit * 0.9m;
}
