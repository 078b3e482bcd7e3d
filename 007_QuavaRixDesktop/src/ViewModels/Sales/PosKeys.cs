namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>The groups the sale screen's shortcuts are listed under, on the strip and in the help.</summary>
public enum PosKeyGroup
{
    Search,
    Lines,
    Bill,
    Payment,
    Primary,
    Working,
    Utility,
    SetupGroup,
}

/// <summary>Where a shortcut is shown: on the strip always, on the strip as width allows, or in the help only.</summary>
public enum PosKeyShown
{
    Always,
    Main,
    HelpOnly,
}

/// <summary>What a key press means at the sale screen; <see cref="None"/> when it means nothing.</summary>
public enum PosKeyAction
{
    None,
    FocusSearch,
    SubmitSearch,
    ClearSearch,
    CloseResults,
    ResultUp,
    ResultDown,
    LineUp,
    LineDown,
    LineFirst,
    LineLast,
    LinePageUp,
    LinePageDown,
    LineQty,
    LinePrice,
    LineDiscount,
    QtyPlus,
    QtyMinus,
    RemoveLine,
    ToggleDiscountMode,
    BillDiscount,
    Customer,
    QuickAddCustomer,
    WalkIn,
    Hold,
    HeldBills,
    ClearBill,
    Undo,
    LiftFromBooking,
    SaleDate,
    BackToToday,
    DueDate,
    DuePlusDay,
    DuePlusWeek,
    ReceivedBy,
    PaymentMethod,
    PickMethod1,
    PickMethod2,
    PickMethod3,
    PickMethod4,
    PickMethod5,
    PickMethod6,
    MethodFirst,
    Cash,
    Credit,
    Partial,
    Paid,
    LeaveField,
    Confirm,
    Help,
}

/// <summary>Which box has keyboard focus, as far as the meaning of a bare key goes.</summary>
public enum PosFocusZone
{
    Other,
    Search,
    LineQty,
    LinePrice,
    LineDiscount,
    BillDiscount,
    SaleDate,
    DueDate,
    ReceivedBy,
    PaymentChip,
    Paid,
}

/// <summary>A box the view model asks the view to put the caret in.</summary>
public enum PosFocusTarget
{
    Search,
    Paid,
    PaymentMethod,
    ReceivedBy,
    DueDate,
    SaleDate,
    BillDiscount,
    LineDiscount,
    LinePrice,
    LineQty,
}

/// <summary>The cashier's answer when a bagged product is sold: a full bag, loose by weight, or neither.</summary>
public enum ParchoonChoice
{
    Cancelled,
    FullBag,
    Loose,
}
