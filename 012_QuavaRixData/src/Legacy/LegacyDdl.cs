/*
 * Holds SQLite statements as text: CREATE TABLE statements for a fixed earlier schema, plus
 * create-and-copy pairs that rebuild wholesale_sales and wholesale_returns. Each field is a public
 * static readonly string built by passing a raw string literal through the private Ddl helper, so
 * the text is fixed once when the type initialises and every line break comes out as a single LF.
 * Nothing here opens a connection or runs SQL; callers run these strings themselves. In each
 * rebuild pair the create must run before its copy, because the copy inserts into the table the
 * create makes. The closing quotes sit at the left margin, so no indentation is trimmed from the
 * literals, and both the leading spaces and the SQL comments inside are part of each string's
 * bytes.
 */
namespace QuavaRix.Data.Legacy;

/// <summary>
/// The migration's own copy of what the schema looked like at the v16 release.
///
/// This is NOT a second source of truth for the schema — <c>DatabaseMigrator</c>
/// is still the only thing that decides what tables exist today, and the
/// parity test hashes the tables it builds.  This file exists for one reason:
/// the upgrade path has to build DDL for <b>several different old versions</b>
/// in one release (v16 through v22), and routing that through
/// <c>DatabaseMigrator</c> would be circular — the CURRENT schema is the leaf
/// it is meant to transform INTO, so it cannot also be an input to that
/// transform.
///
/// Only tables the v16→v17/v18/v20 steps rebuild appear here.  Everything else
/// the migrator creates is adopted as-is, because it already matches.
///
/// TRAP: keep this byte-for-byte what the v16→v22 chain produced, or the
/// committed hash marker fires on shops that are NOT broken. Note the whitespace
/// is normalised to LF at RUNTIME (see <see cref="Ddl"/>), because the parity
/// hash does the same — a checkout with CRLF line endings must hash identically
/// to one with LF.
/// </summary>
public static class LegacyDdl
{
    /// <summary>
    /// The constants take whatever line endings the checkout gave them. This
    /// is the one place that normalises them to plain LF at runtime, matching
    /// what the hash side does, so the parity gate does not fire on a
    /// developer machine that checks the repository out with CRLF.
    /// </summary>
    private static string Ddl(string text) => text.ReplaceLineEndings("\n");
    /// <summary>
    /// IF NOT EXISTS makes a repeat run a no-op instead of an error, and it also leaves an existing
    /// bookings table of a different shape untouched. A raw literal drops the newline after its
    /// opening quotes and the one before its closing quotes, so the string starts with the
    /// four-space-indented CREATE and ends at the closing parenthesis, with no trailing newline.
    /// customer_id's foreign key has no ON DELETE, so while SQLite enforces foreign keys, a
    /// customer who still has bookings cannot be deleted.
    /// </summary>
    public static readonly string CreateBookings = Ddl("""
    CREATE TABLE IF NOT EXISTS bookings (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      booking_number TEXT NOT NULL UNIQUE,
      customer_id INTEGER NOT NULL,
      -- Stamped on the booking, like a sale stamps its customer: a reprint
      -- next season should show who it was agreed with, even if the
      -- customer record has since been edited.
      customer_name TEXT,
      customer_phone TEXT,
      booking_date TEXT NOT NULL,
      -- What the goods come to at the locked rates.
      total_value REAL NOT NULL DEFAULT 0,
      -- Money taken for this booking and still unspent against it.
      -- Drawn down by each lifting, inside the lifting transaction.
      advance_held REAL NOT NULL DEFAULT 0,
      -- Open / Completed / Cancelled. Completed when nothing is left to
      -- lift; Cancelled returns any held advance to the customer khata.
      status TEXT NOT NULL DEFAULT 'Open',
      notes TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      updated_at TEXT,
      FOREIGN KEY (customer_id) REFERENCES customers (id)
    )
""");

    /// <summary>
    /// ON DELETE CASCADE removes a booking's items when the booking row is deleted, provided
    /// foreign-key enforcement is on for the connection. product_id has no foreign key, unlike the
    /// booking link, and product_name is NOT NULL, so every item row carries its own copy of the
    /// name. A new item starts at lifted_quantity 0 unless the insert sets it.
    /// </summary>
    public static readonly string CreateBookingItems = Ddl("""
    CREATE TABLE IF NOT EXISTS booking_items (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      booking_id INTEGER NOT NULL,
      product_id INTEGER NOT NULL,
      product_name TEXT NOT NULL,
      unit_type TEXT,
      quantity REAL NOT NULL,
      -- Stored rather than counted from booking_liftings: the till reads
      -- this on every keystroke while a quantity is typed. Only ever
      -- written inside the same transaction as the lifting it belongs to.
      lifted_quantity REAL NOT NULL DEFAULT 0,
      rate REAL NOT NULL,
      -- The bag weight a parchoon line was sold at, carried so a lifting of
      -- loose khaad prices the same way the booking did.
      loose_kg_per_bag REAL,
      FOREIGN KEY (booking_id) REFERENCES bookings (id) ON DELETE CASCADE
    )
""");

    /// <summary>
    /// Liftings also cascade away with their booking. sale_id is nullable and has no foreign key,
    /// so a lifting can be stored without a sale row, and the table does not check that the named
    /// sale exists. lifting_number is not UNIQUE, so the table itself accepts two liftings of one
    /// booking with the same number.
    /// </summary>
    public static readonly string CreateBookingLiftings = Ddl("""
    CREATE TABLE IF NOT EXISTS booking_liftings (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      booking_id INTEGER NOT NULL,
      sale_id INTEGER,
      lifting_number INTEGER NOT NULL,
      lifting_date TEXT NOT NULL,
      -- What this collection came to at the booking rates.
      total_value REAL NOT NULL DEFAULT 0,
      -- How much of it the advance covered. The remainder went on khata,
      -- or was paid at the counter — the dealer chose.
      paid_from_advance REAL NOT NULL DEFAULT 0,
      -- Who carried the goods away. Reuses the receipt wording.
      received_by TEXT,
      notes TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (booking_id) REFERENCES bookings (id) ON DELETE CASCADE
    )
""");

    /// <summary>
    /// settlement_number is UNIQUE, so inserting a second settlement with an existing number fails
    /// on the constraint instead of adding a duplicate. Each row points at a customer and a
    /// supplier at the same time, each through a plain foreign key with no cascade. status becomes
    /// 'Completed' when an insert leaves it out.
    /// </summary>
    public static readonly string CreatePartySettlements = Ddl("""
    CREATE TABLE IF NOT EXISTS party_settlements (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      settlement_number TEXT NOT NULL UNIQUE,
      customer_id INTEGER NOT NULL,
      supplier_id INTEGER NOT NULL,
      -- Stamped, like a sale stamps its customer: a statement printed next
      -- season should name both parties even if either record was edited.
      customer_name TEXT,
      supplier_name TEXT,
      amount REAL NOT NULL,
      settlement_date TEXT NOT NULL,
      -- The dealer's only proof the money moved: the bank or wallet
      -- reference the customer sent him. Free text because it may be an
      -- Easypaisa TID, a cheque number, or a slip number written by hand.
      transaction_ref TEXT,
      -- How the customer says he sent it. Recorded for the dispute six
      -- months later, NOT used by the day book -- no account of the shop's
      -- received this money, so it must never reach AccountPosting.
      payment_mode TEXT,
      notes TEXT,
      status TEXT NOT NULL DEFAULT 'Completed',
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (customer_id) REFERENCES customers (id),
      FOREIGN KEY (supplier_id) REFERENCES suppliers (id),
      FOREIGN KEY (created_by) REFERENCES users (id)
    )
""");

    /// <summary>
    /// Role names are UNIQUE, so a second role with the same name is rejected. The two flag columns
    /// are integers defaulting to 0. Unlike most tables here, created_at is nullable.
    /// </summary>
    public static readonly string CreateRoles = Ddl("""
    CREATE TABLE IF NOT EXISTS roles (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      name TEXT NOT NULL UNIQUE,
      description TEXT,
      is_builtin INTEGER NOT NULL DEFAULT 0,
      is_system INTEGER NOT NULL DEFAULT 0,
      created_at TEXT
    )
""");

    /// <summary>
    /// UNIQUE (role_id, action) makes granting the same action twice to one role fail, while the
    /// same action under two different roles is allowed. Deleting a role cascades to its permission
    /// rows when foreign keys are enforced.
    /// </summary>
    public static readonly string CreateRolePermissions = Ddl("""
    CREATE TABLE IF NOT EXISTS role_permissions (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      role_id INTEGER NOT NULL,
      action TEXT NOT NULL,
      UNIQUE (role_id, action),
      FOREIGN KEY (role_id) REFERENCES roles (id) ON DELETE CASCADE
    )
""");

    /// <summary>
    /// This statement has no IF NOT EXISTS, so running it where a users table already exists raises
    /// an SQLite error instead of doing nothing. role is free text defaulting to 'Cashier' with no
    /// foreign key to roles, so the schema does not tie it to a row in that table.
    /// </summary>
    public static readonly string CreateUsers = Ddl("""
    CREATE TABLE users (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      name TEXT NOT NULL,
      username TEXT UNIQUE NOT NULL,
      password TEXT NOT NULL,
      role TEXT NOT NULL DEFAULT 'Cashier',
      is_active INTEGER NOT NULL DEFAULT 1,
      last_login TEXT,
      created_at TEXT NOT NULL
    )
""");

    /// <summary>
    /// Plain CREATE TABLE again, so it fails if categories already exists. name is UNIQUE NOT NULL,
    /// so each category name appears at most once.
    /// </summary>
    public static readonly string CreateCategories = Ddl("""
    CREATE TABLE categories (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      name TEXT UNIQUE NOT NULL,
      description TEXT,
      created_at TEXT NOT NULL
    )
""");

    /// <summary>
    /// barcode is UNIQUE but nullable. SQLite treats NULLs in a UNIQUE column as distinct, so any
    /// number of products may have no barcode, but two rows with the same barcode are rejected.
    /// wholesale_price is NOT NULL, while dealer_price only defaults to 0 and can still be set to
    /// NULL, so readers of dealer_price must allow for null. category_id is optional; when set, it
    /// must name a category.
    /// </summary>
    public static readonly string CreateProducts = Ddl("""
    CREATE TABLE products (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      name TEXT NOT NULL,
      name_urdu TEXT,
      company TEXT,
      category_id INTEGER,
      product_type TEXT,
      registration_no TEXT,
      technical_name TEXT,
      formulation_type TEXT,
      barcode TEXT UNIQUE,
      batch_number TEXT,
      expiry_date TEXT,
      purchase_price REAL NOT NULL DEFAULT 0,
      sale_price REAL NOT NULL DEFAULT 0,
      -- v16: the rate charged to shops that buy to resell. Zero means
      -- "not set", and the till falls back to the retail rules.
      wholesale_price REAL NOT NULL DEFAULT 0,
      dealer_price REAL DEFAULT 0,
      unit_type TEXT NOT NULL DEFAULT 'Nos',
      quantity REAL NOT NULL DEFAULT 0,
      min_quantity REAL DEFAULT 10,
      image_path TEXT,
      description TEXT,
      is_active INTEGER NOT NULL DEFAULT 1,
      created_at TEXT NOT NULL,
      updated_at TEXT,
      FOREIGN KEY (category_id) REFERENCES categories(id)
    )
""");

    /// <summary>
    /// Every batch must name a product. batch_number falls back to the literal 'DEFAULT' when an
    /// insert omits it, so a batch without a name still has a non-null label. supplier_id is
    /// checked against suppliers, while purchase_id has no foreign key at all.
    /// </summary>
    public static readonly string CreateProductBatches = Ddl("""
    CREATE TABLE product_batches (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      product_id INTEGER NOT NULL,
      batch_number TEXT NOT NULL DEFAULT 'DEFAULT',
      expiry_date TEXT,
      quantity REAL NOT NULL DEFAULT 0,
      purchase_price REAL NOT NULL DEFAULT 0,
      unit_type TEXT NOT NULL DEFAULT 'Nos',
      pack_size TEXT,
      supplier_id INTEGER,
      purchase_id INTEGER,
      notes TEXT,
      is_active INTEGER NOT NULL DEFAULT 1,
      created_at TEXT NOT NULL,
      updated_at TEXT,
      FOREIGN KEY (product_id) REFERENCES products(id),
      FOREIGN KEY (supplier_id) REFERENCES suppliers(id)
    )
""");

    /// <summary>
    /// Neither link column has a foreign key or a CHECK, so the schema itself does not stop a
    /// supplier row from holding both a linked customer and a linked shop. opening_balance and
    /// balance are separate columns; both default to 0 and both are nullable.
    /// </summary>
    public static readonly string CreateSuppliers = Ddl("""
    CREATE TABLE suppliers (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      company_name TEXT NOT NULL,
      contact_person TEXT,
      phone TEXT,
      phone2 TEXT,
      email TEXT,
      address TEXT,
      city TEXT,
      bank_name TEXT,
      bank_account TEXT,
      ntn TEXT,
      -- v17: the customer row that is the same real party as this supplier.
      -- NULL means this party only ever sells to us. See PartyRepository.
      linked_customer_id INTEGER,
      -- v18: the same, for a shop. A party is linked to one or the other,
      -- never both.
      linked_shop_id INTEGER,
      opening_balance REAL DEFAULT 0,
      balance REAL DEFAULT 0,
      notes TEXT,
      is_active INTEGER NOT NULL DEFAULT 1,
      created_at TEXT NOT NULL,
      updated_at TEXT
    )
""");

    /// <summary>
    /// customer_type defaults to 'Farmer', so an insert that names no type stores a 'Farmer' row.
    /// linked_supplier_id is the counterpart of suppliers.linked_customer_id but, like it, has no
    /// foreign key, so nothing in the schema keeps the two sides pointing at each other.
    /// </summary>
    public static readonly string CreateCustomers = Ddl("""
    CREATE TABLE customers (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      name TEXT NOT NULL,
      father_name TEXT,
      phone TEXT,
      phone2 TEXT,
      cnic TEXT,
      address TEXT,
      village TEXT,
      city TEXT,
      opening_balance REAL DEFAULT 0,
      balance REAL DEFAULT 0,
      credit_limit REAL DEFAULT 0,
      -- v16: 'Farmer' (the default, and every pre-v16 row) or 'Shop'.
      customer_type TEXT NOT NULL DEFAULT 'Farmer',
      -- The trading name, printed on the bill instead of the person.
      shop_name TEXT,
      -- v17: the supplier row that is the same real party as this customer.
      -- NULL means this party only ever buys. See PartyRepository.
      linked_supplier_id INTEGER,
      notes TEXT,
      is_active INTEGER NOT NULL DEFAULT 1,
      created_at TEXT NOT NULL,
      updated_at TEXT
    )
""");

    /// <summary>
    /// The header's sale_tax_is_percent and income_tax_is_percent default to 0, but the matching
    /// item flags on purchase_items default to 1. An insert that omits the flag therefore gets
    /// opposite defaults on the two tables. invoice_number is UNIQUE; supplier_invoice_no is not,
    /// so two purchases may carry the same supplier bill number.
    /// </summary>
    public static readonly string CreatePurchases = Ddl("""
    CREATE TABLE purchases (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      invoice_number TEXT UNIQUE NOT NULL,
      supplier_invoice_no TEXT,
      supplier_id INTEGER NOT NULL,
      purchase_date TEXT NOT NULL,
      subtotal REAL NOT NULL DEFAULT 0,
      discount REAL DEFAULT 0,
      tax REAL DEFAULT 0,
      sale_tax REAL DEFAULT 0,
      sale_tax_is_percent INTEGER DEFAULT 0,
      income_tax REAL DEFAULT 0,
      income_tax_is_percent INTEGER DEFAULT 0,
      total REAL NOT NULL DEFAULT 0,
      paid_amount REAL DEFAULT 0,
      balance REAL DEFAULT 0,
      payment_mode TEXT DEFAULT 'Cash',
      notes TEXT,
      status TEXT DEFAULT 'Completed',
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (supplier_id) REFERENCES suppliers(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// Items go with their purchase through ON DELETE CASCADE. item_discount_is_percent defaults to
    /// 0, while item_sale_tax_is_percent and item_income_tax_is_percent default to 1. batch_id has
    /// no foreign key to product_batches.
    /// </summary>
    public static readonly string CreatePurchaseItems = Ddl("""
    CREATE TABLE purchase_items (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      purchase_id INTEGER NOT NULL,
      product_id INTEGER NOT NULL,
      batch_number TEXT,
      expiry_date TEXT,
      quantity REAL NOT NULL,
      unit_type TEXT NOT NULL DEFAULT 'Nos',
      pack_size TEXT,
      purchase_price REAL NOT NULL,
      total REAL NOT NULL,
      batch_id INTEGER,
      item_discount REAL DEFAULT 0,
      item_discount_is_percent INTEGER DEFAULT 0,
      item_sale_tax REAL DEFAULT 0,
      item_sale_tax_is_percent INTEGER DEFAULT 1,
      item_income_tax REAL DEFAULT 0,
      item_income_tax_is_percent INTEGER DEFAULT 1,
      FOREIGN KEY (purchase_id) REFERENCES purchases(id) ON DELETE CASCADE,
      FOREIGN KEY (product_id) REFERENCES products(id)
    )
""");

    /// <summary>
    /// A return references its purchase with no cascade, so while foreign keys are enforced, a
    /// purchase that still has returns cannot be deleted. return_number is UNIQUE across all
    /// purchase returns.
    /// </summary>
    public static readonly string CreatePurchaseReturns = Ddl("""
    CREATE TABLE IF NOT EXISTS purchase_returns (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      return_number TEXT UNIQUE NOT NULL,
      purchase_id INTEGER NOT NULL,
      supplier_id INTEGER NOT NULL,
      return_date TEXT NOT NULL,
      total REAL NOT NULL DEFAULT 0,
      reason TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (purchase_id) REFERENCES purchases(id),
      FOREIGN KEY (supplier_id) REFERENCES suppliers(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// Return lines cascade away with their return. Each line also points, through a plain foreign
    /// key, at the purchase_items row it gives back, so under enforcement that purchase item cannot
    /// be deleted while a return line still references it.
    /// </summary>
    public static readonly string CreatePurchaseReturnItems = Ddl("""
    CREATE TABLE IF NOT EXISTS purchase_return_items (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      purchase_return_id INTEGER NOT NULL,
      purchase_item_id INTEGER NOT NULL,
      product_id INTEGER NOT NULL,
      batch_id INTEGER,
      batch_number TEXT,
      quantity REAL NOT NULL,
      unit_type TEXT NOT NULL DEFAULT 'Nos',
      purchase_price REAL NOT NULL,
      total REAL NOT NULL,
      FOREIGN KEY (purchase_return_id) REFERENCES purchase_returns(id) ON DELETE CASCADE,
      FOREIGN KEY (purchase_item_id) REFERENCES purchase_items(id),
      FOREIGN KEY (product_id) REFERENCES products(id)
    )
""");

    /// <summary>
    /// refund_mode defaults to 'Balance' and restock to 1, so an insert that omits them stores
    /// 'Balance' and 1. customer_id is nullable, like sales.customer_id, and customer_name is
    /// stamped beside it.
    /// </summary>
    public static readonly string CreateSaleReturns = Ddl("""
    CREATE TABLE IF NOT EXISTS sale_returns (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      return_number TEXT UNIQUE NOT NULL,
      sale_id INTEGER NOT NULL,
      customer_id INTEGER,
      customer_name TEXT,
      return_date TEXT NOT NULL,
      total REAL NOT NULL DEFAULT 0,
      refund_mode TEXT NOT NULL DEFAULT 'Balance',
      restock INTEGER NOT NULL DEFAULT 1,
      reason TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (sale_id) REFERENCES sales(id),
      FOREIGN KEY (customer_id) REFERENCES customers(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// Same column list as wholesale_return_items; only the tables its foreign keys point at
    /// differ. SQLite treats restock_allocations as opaque TEXT and does not check its contents.
    /// </summary>
    public static readonly string CreateSaleReturnItems = Ddl("""
    CREATE TABLE IF NOT EXISTS sale_return_items (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      sale_return_id INTEGER NOT NULL,
      sale_item_id INTEGER NOT NULL,
      product_id INTEGER NOT NULL,
      product_name TEXT,
      batch_id INTEGER,
      batch_number TEXT,
      quantity REAL NOT NULL,
      unit_type TEXT,
      sale_price REAL NOT NULL,
      total REAL NOT NULL,
      restock_allocations TEXT,
      FOREIGN KEY (sale_return_id) REFERENCES sale_returns(id) ON DELETE CASCADE,
      FOREIGN KEY (sale_item_id) REFERENCES sale_items(id),
      FOREIGN KEY (product_id) REFERENCES products(id)
    )
""");

    /// <summary>
    /// A '--' comment may sit between table constraints, as here. SQLite skips it when parsing, but
    /// it stays in the string and so in its bytes. sale_id is checked against wholesale_sales, and
    /// refund_mode and restock take the same defaults as in sale_returns.
    /// </summary>
    public static readonly string CreateWholesaleReturns = Ddl("""
    CREATE TABLE IF NOT EXISTS wholesale_returns (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      return_number TEXT UNIQUE NOT NULL,
      sale_id INTEGER NOT NULL,
      -- Mirrors wholesale_sales: 'shop' or 'supplier'. A supplier sending
      -- goods back is the same transaction as a shop doing it.
      party_type TEXT NOT NULL DEFAULT 'shop',
      customer_id INTEGER,
      customer_name TEXT,
      return_date TEXT NOT NULL,
      total REAL NOT NULL DEFAULT 0,
      refund_mode TEXT NOT NULL DEFAULT 'Balance',
      restock INTEGER NOT NULL DEFAULT 1,
      reason TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (sale_id) REFERENCES wholesale_sales(id),
      -- No foreign key on customer_id, for the same reason as the sales
      -- table: it names a shop or a supplier, and party_type says which.
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// previous_promise_id has no foreign key, so the chain of replaced promises is followed by id
    /// with nothing in the schema checking that the earlier row exists. Deleting a customer
    /// cascades to all of their promises. amount and paid_amount both default to 0 and, unlike many
    /// money columns here, are nullable.
    /// </summary>
    public static readonly string CreateRecoveryPromises = Ddl("""
    CREATE TABLE IF NOT EXISTS recovery_promises (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      customer_id INTEGER NOT NULL,
      due_date TEXT NOT NULL,
      amount REAL DEFAULT 0,
      paid_amount REAL DEFAULT 0,
      -- pending / kept / broken / superseded
      status TEXT NOT NULL DEFAULT 'pending',
      note TEXT,
      -- The promise this one replaced, so "12th, then the 20th, then the 3rd"
      -- can be walked back rather than being overwritten into a single date.
      previous_promise_id INTEGER,
      settled_at TEXT,
      created_at TEXT NOT NULL,
      created_by INTEGER,
      FOREIGN KEY (customer_id) REFERENCES customers(id) ON DELETE CASCADE
    )
""");

    /// <summary>
    /// note_number is neither UNIQUE nor required. reference_id and reference_type form an
    /// unchecked pair with no foreign key, the same pattern ledgers and stock_movements use.
    /// Deleting a supplier cascades to its notes.
    /// </summary>
    public static readonly string CreateSupplierNotes = Ddl("""
    CREATE TABLE IF NOT EXISTS supplier_notes (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      supplier_id INTEGER NOT NULL,
      -- 'credit' (we owe less) or 'debit' (we owe more)
      note_type TEXT NOT NULL,
      -- 'supplier' (they sent it) or 'shop' (we raised it)
      issued_by TEXT NOT NULL DEFAULT 'supplier',
      note_number TEXT,
      note_date TEXT NOT NULL,
      amount REAL NOT NULL,
      reason TEXT,
      reference_id INTEGER,
      reference_type TEXT,
      created_at TEXT NOT NULL,
      created_by INTEGER,
      FOREIGN KEY (supplier_id) REFERENCES suppliers(id) ON DELETE CASCADE
    )
""");

    /// <summary>
    /// customer_id is the primary key, so the table holds at most one reset per customer. A plain
    /// INSERT for a customer who already has a row fails, so recording a later reset means updating
    /// or replacing that row. The row is removed when its customer is deleted.
    /// </summary>
    public static readonly string CreateCreditScoreResets = Ddl("""
    CREATE TABLE IF NOT EXISTS credit_score_resets (
      customer_id INTEGER PRIMARY KEY,
      reset_at TEXT NOT NULL,
      reset_by INTEGER,
      reason TEXT,
      FOREIGN KEY (customer_id) REFERENCES customers(id) ON DELETE CASCADE
    )
""");

    /// <summary>
    /// The parent column is still named sale_return_id even though it points at wholesale_returns,
    /// and sale_item_id points at wholesale_sale_items, so the column list matches
    /// sale_return_items name for name.
    /// </summary>
    public static readonly string CreateWholesaleReturnItems = Ddl("""
    CREATE TABLE IF NOT EXISTS wholesale_return_items (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      sale_return_id INTEGER NOT NULL,
      sale_item_id INTEGER NOT NULL,
      product_id INTEGER NOT NULL,
      product_name TEXT,
      batch_id INTEGER,
      batch_number TEXT,
      quantity REAL NOT NULL,
      unit_type TEXT,
      sale_price REAL NOT NULL,
      total REAL NOT NULL,
      restock_allocations TEXT,
      FOREIGN KEY (sale_return_id) REFERENCES wholesale_returns(id) ON DELETE CASCADE,
      FOREIGN KEY (sale_item_id) REFERENCES wholesale_sale_items(id),
      FOREIGN KEY (product_id) REFERENCES products(id)
    )
""");

    /// <summary>
    /// customer_id is nullable. sale_type defaults to 'Cash', whereas wholesale_sales defaults it
    /// to 'Credit'. is_printed is an integer flag starting at 0. invoice_number is UNIQUE, so a
    /// repeated invoice number fails the insert.
    /// </summary>
    public static readonly string CreateSales = Ddl("""
    CREATE TABLE sales (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      invoice_number TEXT UNIQUE NOT NULL,
      customer_id INTEGER,
      customer_name TEXT,
      customer_phone TEXT,
      customer_address TEXT,
      sale_date TEXT NOT NULL,
      subtotal REAL NOT NULL DEFAULT 0,
      discount REAL DEFAULT 0,
      tax REAL DEFAULT 0,
      total REAL NOT NULL DEFAULT 0,
      paid_amount REAL DEFAULT 0,
      balance REAL DEFAULT 0,
      payment_mode TEXT DEFAULT 'Cash',
      sale_type TEXT DEFAULT 'Cash',
      notes TEXT,
      status TEXT DEFAULT 'Completed',
      is_printed INTEGER DEFAULT 0,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (customer_id) REFERENCES customers(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// Plain CREATE TABLE with no foreign keys at all. linked_supplier_id and
    /// converted_from_customer_id are bare integers, so deleting the supplier or customer they name
    /// leaves them holding an id with no row behind it.
    /// </summary>
    public static readonly string CreateShops = Ddl("""
    CREATE TABLE shops (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      shop_name TEXT NOT NULL,
      proprietor_name TEXT,
      phone TEXT,
      phone2 TEXT,
      address TEXT,
      city TEXT,
      area TEXT,
      ntn TEXT,
      license_no TEXT,
      opening_balance REAL DEFAULT 0,
      balance REAL DEFAULT 0,
      credit_limit REAL DEFAULT 0,
      linked_supplier_id INTEGER,
      converted_from_customer_id INTEGER,
      notes TEXT,
      is_active INTEGER NOT NULL DEFAULT 1,
      created_at TEXT NOT NULL,
      updated_at TEXT
    )
""");

    /// <summary>
    /// Compare with RebuildCreateWholesaleSalesNew below: the columns, types and defaults match,
    /// but this literal has SQL comments and a four-space indent, while that one has no comments
    /// and an eight-space indent. The two strings therefore differ even leaving the table name
    /// aside.
    /// </summary>
    public static readonly string CreateWholesaleSales = Ddl("""
    CREATE TABLE wholesale_sales (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      invoice_number TEXT UNIQUE NOT NULL,
      -- Which table shop_id points into: 'shop' or 'supplier'.
      --
      -- A dealer sells surplus stock back to the company he buys from, and
      -- that is the same transaction as selling to a neighbouring shop: trade
      -- rates, a bill, a khata. Rather than a second always-null supplier_id,
      -- the id is qualified by its type — the same shape the ledger already
      -- uses for (entity_type, entity_id), so a bill reads the way the book it
      -- writes to reads.
      party_type TEXT NOT NULL DEFAULT 'shop',
      shop_id INTEGER NOT NULL,
      shop_name TEXT,
      shop_phone TEXT,
      shop_address TEXT,
      sale_date TEXT NOT NULL,
      subtotal REAL NOT NULL DEFAULT 0,
      discount REAL DEFAULT 0,
      tax REAL DEFAULT 0,
      total REAL NOT NULL DEFAULT 0,
      paid_amount REAL DEFAULT 0,
      balance REAL DEFAULT 0,
      payment_mode TEXT DEFAULT 'Cash',
      sale_type TEXT DEFAULT 'Credit',
      notes TEXT,
      status TEXT DEFAULT 'Completed',
      is_printed INTEGER DEFAULT 0,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      -- No foreign key on shop_id: it names a row in `shops` OR in
      -- `suppliers`, and party_type says which. That is the price of one
      -- column instead of two always-half-null ones, and it is why every read
      -- of this table goes through the same helper rather than joining by
      -- hand.
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// Item rows cascade from their wholesale sale. Apart from the parent column being
    /// wholesale_sale_id instead of sale_id, the column list is identical to sale_items.
    /// batch_allocations is stored as TEXT that SQLite does not check.
    /// </summary>
    public static readonly string CreateWholesaleSaleItems = Ddl("""
    CREATE TABLE wholesale_sale_items (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      wholesale_sale_id INTEGER NOT NULL,
      product_id INTEGER NOT NULL,
      product_name TEXT NOT NULL,
      batch_id INTEGER,
      batch_number TEXT,
      pack_size TEXT,
      quantity REAL NOT NULL,
      unit_type TEXT,
      sale_price REAL NOT NULL,
      purchase_price REAL DEFAULT 0,
      discount REAL DEFAULT 0,
      total REAL NOT NULL,
      batch_allocations TEXT,
      FOREIGN KEY (wholesale_sale_id) REFERENCES wholesale_sales(id) ON DELETE CASCADE,
      FOREIGN KEY (product_id) REFERENCES products(id)
    )
""");

    /// <summary>
    /// Deleting a sale cascades to its items. product_name is NOT NULL, so each line carries its
    /// own copy of the name. purchase_price defaults to 0 when not given, and batch_id has no
    /// foreign key.
    /// </summary>
    public static readonly string CreateSaleItems = Ddl("""
    CREATE TABLE sale_items (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      sale_id INTEGER NOT NULL,
      product_id INTEGER NOT NULL,
      product_name TEXT NOT NULL,
      batch_id INTEGER,
      batch_number TEXT,
      pack_size TEXT,
      quantity REAL NOT NULL,
      unit_type TEXT,
      sale_price REAL NOT NULL,
      purchase_price REAL DEFAULT 0,
      discount REAL DEFAULT 0,
      total REAL NOT NULL,
      batch_allocations TEXT,
      FOREIGN KEY (sale_id) REFERENCES sales(id) ON DELETE CASCADE,
      FOREIGN KEY (product_id) REFERENCES products(id)
    )
""");

    /// <summary>
    /// One table serves every kind of party: entity_type and entity_id together say whose ledger a
    /// row belongs to. There is no foreign key, so any type string the writer supplies is accepted.
    /// balance_after is NOT NULL, so each row must be written with its running balance already
    /// worked out; a row that moves a balance from 1000 to 1250 stores 1250.
    /// </summary>
    public static readonly string CreateLedgers = Ddl("""
    CREATE TABLE ledgers (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      entity_type TEXT NOT NULL,
      entity_id INTEGER NOT NULL,
      transaction_type TEXT NOT NULL,
      reference_id INTEGER,
      reference_type TEXT,
      amount REAL NOT NULL,
      balance_after REAL NOT NULL,
      description TEXT,
      transaction_date TEXT NOT NULL,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// Each movement row must carry its own balance_after, which is NOT NULL, so the writer
    /// supplies it on every insert. batch_id and the reference_id/reference_type pair have no
    /// foreign key, and only product_id and created_by are checked.
    /// </summary>
    public static readonly string CreateStockMovements = Ddl("""
    CREATE TABLE stock_movements (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      product_id INTEGER NOT NULL,
      batch_id INTEGER,
      movement_type TEXT NOT NULL,
      quantity REAL NOT NULL,
      balance_after REAL NOT NULL,
      reference_id INTEGER,
      reference_type TEXT,
      notes TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (product_id) REFERENCES products(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// category and description are both NOT NULL, so an expense cannot be saved without them.
    /// reference_id and reference_type form an unchecked pair, like those in ledgers and
    /// stock_movements.
    /// </summary>
    public static readonly string CreateExpenses = Ddl("""
    CREATE TABLE expenses (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      category TEXT NOT NULL,
      description TEXT NOT NULL,
      amount REAL NOT NULL,
      payment_mode TEXT DEFAULT 'Cash',
      expense_date TEXT NOT NULL,
      notes TEXT,
      reference_id INTEGER,
      reference_type TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// key is a TEXT primary key, so each setting name has at most one row, and inserting an
    /// existing key fails unless the statement replaces the row. value is nullable.
    /// </summary>
    public static readonly string CreateSettings = Ddl("""
    CREATE TABLE settings (
      key TEXT PRIMARY KEY,
      value TEXT
    )
""");

    /// <summary>
    /// cart_json must be present on every row and is plain text that SQLite does not parse.
    /// item_count and total default to 0 and sale_type to 'Credit'. customer_id is optional but,
    /// when set, must name a customer.
    /// </summary>
    public static readonly string CreateParkedSales = Ddl("""
    CREATE TABLE IF NOT EXISTS parked_sales (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      label TEXT,
      customer_id INTEGER,
      customer_name TEXT,
      sale_type TEXT DEFAULT 'Credit',
      item_count INTEGER DEFAULT 0,
      total REAL DEFAULT 0,
      cart_json TEXT NOT NULL,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (customer_id) REFERENCES customers(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// balance is NOT NULL and defaults to 0 independently of opening_balance, so creating an
    /// account with an opening balance of 5000 leaves balance at 0 unless the insert sets it too.
    /// is_active is nullable here, unlike the NOT NULL is_active on products, customers and
    /// suppliers.
    /// </summary>
    public static readonly string CreateBankAccounts = Ddl("""
    CREATE TABLE IF NOT EXISTS bank_accounts (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      -- 'bank' or 'wallet'. Easypaisa and JazzCash hold money exactly the way
      -- a bank does once it is in there, so they share this table and every
      -- rule in BankRepository. What differs is the form used to set one up:
      -- a wallet has no branch, and its number is a mobile number.
      --
      -- Defaults to 'bank' because every row that existed before this column
      -- is a bank account, and should say so without being rewritten.
      account_type TEXT NOT NULL DEFAULT 'bank',
      bank_name TEXT NOT NULL,
      account_title TEXT NOT NULL,
      account_number TEXT,
      branch TEXT,
      opening_balance REAL NOT NULL DEFAULT 0,
      -- Kept up to date by the repository inside the same transaction as the
      -- transaction row, so the two can never disagree.
      balance REAL NOT NULL DEFAULT 0,
      notes TEXT,
      is_active INTEGER DEFAULT 1,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      updated_at TEXT,
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// party_id has no foreign key, because party_type decides which table it names; source_type
    /// with source_id is a second unchecked pair. status starts at 'in_hand'. account_id and
    /// endorsed_to_supplier_id are nullable foreign keys, so each is checked only when it is set.
    /// </summary>
    public static readonly string CreateCheques = Ddl("""
    CREATE TABLE IF NOT EXISTS cheques (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      cheque_number TEXT NOT NULL,
      bank_name TEXT,
      -- The date written on the cheque, which a dealer is often asked to
      -- hold until. Separate from received_date so a post-dated cheque can
      -- be listed by when it may actually be banked.
      cheque_date TEXT,
      amount REAL NOT NULL,

      -- Who handed it over. 'customer' or 'shop' — a supplier pays by their
      -- own means, they do not hand the dealer cheques to collect.
      party_type TEXT NOT NULL,
      party_id INTEGER NOT NULL,
      party_name TEXT,

      -- What it was given against, so the register can say "for bill
      -- INV-0042" rather than just naming a person.
      source_type TEXT,
      source_id INTEGER,

      status TEXT NOT NULL DEFAULT 'in_hand',
      received_date TEXT NOT NULL,

      -- How it finally settled, set on clearing: 'cash', 'account' or
      -- 'endorsed'. Null while in hand, and null on a bounce — nothing
      -- settled.
      settled_as TEXT,
      settled_date TEXT,
      -- The account it was banked into, when settled_as = 'account'.
      account_id INTEGER,
      -- The supplier it was passed to, when endorsed.
      endorsed_to_supplier_id INTEGER,
      endorsed_date TEXT,
      -- Why it came back, in the dealer's words.
      bounce_reason TEXT,

      notes TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      updated_at TEXT,
      FOREIGN KEY (account_id) REFERENCES bank_accounts(id),
      FOREIGN KEY (endorsed_to_supplier_id) REFERENCES suppliers(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// account_id cascades, so deleting a bank account deletes all of its transactions. direction
    /// and balance_after are NOT NULL, so every insert must state which way the money went and the
    /// account balance after it.
    /// </summary>
    public static readonly string CreateBankTransactions = Ddl("""
    CREATE TABLE IF NOT EXISTS bank_transactions (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      account_id INTEGER NOT NULL,
      -- 'in' or 'out'. Stored rather than inferred from the sign so a report
      -- can group by it without interpreting arithmetic.
      direction TEXT NOT NULL,
      amount REAL NOT NULL,
      balance_after REAL NOT NULL,
      -- The day the money actually moved, which is not always the day it was
      -- typed in: a shop entering last week's deposits needs both.
      txn_date TEXT NOT NULL,
      category TEXT,
      reference TEXT,
      notes TEXT,
      -- Which document put this entry here: 'sale', 'recovery', 'purchase',
      -- 'supplier_payment', 'expense', 'day_book'. NULL for an entry the
      -- dealer typed in themselves, which is most of them on a shop that
      -- has not switched auto-posting on.
      --
      -- Deliberately not a foreign key: the documents live in five different
      -- tables, and a cancelled sale must leave its bank entry standing —
      -- the money may really have reached the bank, and a cancelled bill
      -- does not un-receive it.
      source_type TEXT,
      source_id INTEGER,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (account_id) REFERENCES bank_accounts(id) ON DELETE CASCADE,
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// khata_date is UNIQUE, so a second row for the same date fails. Unlike day_book, this is a
    /// plain CREATE TABLE, and every total is a nullable REAL defaulting to 0.
    /// </summary>
    public static readonly string CreateDailyKhata = Ddl("""
    CREATE TABLE daily_khata (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      khata_date TEXT UNIQUE NOT NULL,
      opening_cash REAL DEFAULT 0,
      total_sales REAL DEFAULT 0,
      total_cash_sales REAL DEFAULT 0,
      total_credit_sales REAL DEFAULT 0,
      total_recovery REAL DEFAULT 0,
      total_expenses REAL DEFAULT 0,
      bank_deposit REAL DEFAULT 0,
      closing_cash REAL DEFAULT 0,
      notes TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// This and CreateDayBookMultiCounter both create a table named day_book with IF NOT EXISTS, so
    /// whichever runs first on a database fixes its shape and the other then does nothing. Here
    /// UNIQUE is on book_date alone: once a row for a date exists, inserting a second row for that
    /// date fails.
    /// </summary>
    public static readonly string CreateDayBook = Ddl("""
    CREATE TABLE IF NOT EXISTS day_book (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      -- yyyy-MM-dd. One close per day, enforced here rather than in code.
      book_date TEXT UNIQUE NOT NULL,
      -- Notes in the drawer when trading started. Carried forward from the
      -- previous close, but editable: a dealer who took cash home overnight
      -- needs to say so.
      opening_cash REAL NOT NULL DEFAULT 0,
      -- What was physically counted at close. NULL until the day is closed,
      -- which is also how an open day is told from a closed one.
      counted_cash REAL,
      -- Cash taken out of the drawer to the bank during the day. Money that
      -- left the drawer without being an expense or a purchase.
      bank_deposit REAL NOT NULL DEFAULT 0,
      -- Free text for "Rs 500 short, Bashir took it for diesel".
      notes TEXT,
      opened_at TEXT NOT NULL,
      opened_by INTEGER,
      closed_at TEXT,
      closed_by INTEGER,
      FOREIGN KEY (opened_by) REFERENCES users(id),
      FOREIGN KEY (closed_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// The table constraint UNIQUE (book_date, counter_name) replaces the column-level UNIQUE on
    /// book_date. For one date, a 'Counter' row and a row for a second counter name can both be
    /// inserted, but a second 'Counter' row for that date still fails. Because it shares day_book's
    /// name and uses IF NOT EXISTS, running it against a database that already has the older
    /// day_book changes nothing.
    /// </summary>
    public static readonly string CreateDayBookMultiCounter = Ddl("""
    CREATE TABLE IF NOT EXISTS day_book (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      -- yyyy-MM-dd.
      book_date TEXT NOT NULL,
      -- Which counter counted this drawer. Each counter has its own, so the
      -- key is the pair: a UNIQUE on book_date alone made the second counter
      -- to close the day fail outright on the constraint.
      --
      -- Defaults to 'Counter', the same default CounterRoleStore returns, so
      -- a single-counter shop still has exactly one row per day and rows
      -- written before this change are adopted rather than orphaned.
      counter_name TEXT NOT NULL DEFAULT 'Counter',
      -- Notes in the drawer when trading started. Carried forward from the
      -- previous close, but editable: a dealer who took cash home overnight
      -- needs to say so.
      opening_cash REAL NOT NULL DEFAULT 0,
      -- What was physically counted at close. NULL until the day is closed,
      -- which is also how an open day is told from a closed one.
      counted_cash REAL,
      -- Cash taken out of the drawer to the bank during the day. Money that
      -- left the drawer without being an expense or a purchase.
      bank_deposit REAL NOT NULL DEFAULT 0,
      -- Free text for "Rs 500 short, Bashir took it for diesel".
      notes TEXT,
      opened_at TEXT NOT NULL,
      opened_by INTEGER,
      closed_at TEXT,
      closed_by INTEGER,
      UNIQUE (book_date, counter_name),
      FOREIGN KEY (opened_by) REFERENCES users(id),
      FOREIGN KEY (closed_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// entity_type and entity_id form an unchecked pair with no foreign key. field and changed_at
    /// are NOT NULL, while old_value and new_value may both be NULL, so either side of a change can
    /// be recorded as empty.
    /// </summary>
    public static readonly string CreateAuditLog = Ddl("""
    CREATE TABLE IF NOT EXISTS audit_log (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      -- What kind of thing changed: 'product', 'customer', 'user', 'setting'.
      entity_type TEXT NOT NULL,
      -- Its row id. NULL for settings, which are keyed by name instead.
      entity_id INTEGER,
      -- Shown in the list so a reader is not left with a bare id.
      entity_name TEXT,
      -- The column or setting key that changed.
      field TEXT NOT NULL,
      old_value TEXT,
      new_value TEXT,
      changed_by INTEGER,
      changed_at TEXT NOT NULL,
      FOREIGN KEY (changed_by) REFERENCES users(id)
    )
""");

    /// <summary>
    /// purchase_id is nullable, so a payment need not be tied to one purchase; when it is set, it
    /// must name an existing purchase under foreign-key enforcement. supplier_id is always
    /// required.
    /// </summary>
    public static readonly string CreateSupplierPayments = Ddl("""
    CREATE TABLE supplier_payments (
      id INTEGER PRIMARY KEY AUTOINCREMENT,
      supplier_id INTEGER NOT NULL,
      purchase_id INTEGER,
      amount REAL NOT NULL,
      payment_mode TEXT DEFAULT 'Cash',
      payment_date TEXT NOT NULL,
      notes TEXT,
      created_by INTEGER,
      created_at TEXT NOT NULL,
      FOREIGN KEY (supplier_id) REFERENCES suppliers(id),
      FOREIGN KEY (purchase_id) REFERENCES purchases(id),
      FOREIGN KEY (created_by) REFERENCES users(id)
    )
""");

    // ---- Table rebuilds used by the v17 and v18 steps --------------------
    //
    // Indented to statement level, the shape the original migrator code used.

    /// <summary>
    /// v17 rebuild of <c>wholesale_sales</c>: the old shape had a legacy
    /// <c>shop_name TEXT NOT NULL</c> column the current app never writes, so
    /// it is replaced wholesale. All columns copied verbatim by the caller.
    /// </summary>
    public static readonly string RebuildCreateWholesaleSalesNew = Ddl("""
        CREATE TABLE wholesale_sales_new (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          invoice_number TEXT UNIQUE NOT NULL,
          party_type TEXT NOT NULL DEFAULT 'shop',
          shop_id INTEGER NOT NULL,
          shop_name TEXT,
          shop_phone TEXT,
          shop_address TEXT,
          sale_date TEXT NOT NULL,
          subtotal REAL NOT NULL DEFAULT 0,
          discount REAL DEFAULT 0,
          tax REAL DEFAULT 0,
          total REAL NOT NULL DEFAULT 0,
          paid_amount REAL DEFAULT 0,
          balance REAL DEFAULT 0,
          payment_mode TEXT DEFAULT 'Cash',
          sale_type TEXT DEFAULT 'Credit',
          notes TEXT,
          status TEXT DEFAULT 'Completed',
          is_printed INTEGER DEFAULT 0,
          created_by INTEGER,
          created_at TEXT NOT NULL,
          FOREIGN KEY (created_by) REFERENCES users(id)
        )
""");

    /// <summary>
    /// Must run after RebuildCreateWholesaleSalesNew, because it inserts into wholesale_sales_new.
    /// It names 21 target columns and selects 21 values in the same order. party_type is filled
    /// with the literal 'shop' instead of being read, so the source table needs the other 20
    /// columns but not party_type, and every copied row comes out with party_type 'shop'. id is
    /// copied explicitly, so existing ids survive and rows that refer to them by id still match.
    /// </summary>
    public static readonly string RebuildCopyWholesaleSales = Ddl("""
        INSERT INTO wholesale_sales_new
          (id, invoice_number, party_type, shop_id, shop_name, shop_phone,
           shop_address, sale_date, subtotal, discount, tax, total,
           paid_amount, balance, payment_mode, sale_type, notes, status,
           is_printed, created_by, created_at)
        SELECT
           id, invoice_number, 'shop', shop_id, shop_name, shop_phone,
           shop_address, sale_date, subtotal, discount, tax, total,
           paid_amount, balance, payment_mode, sale_type, notes, status,
           is_printed, created_by, created_at
        FROM wholesale_sales
""");

    /// <summary>
    /// Same columns and defaults as CreateWholesaleReturns, but without its SQL comments and at an
    /// eight-space indent. As a plain CREATE TABLE, it fails if wholesale_returns_new already
    /// exists. Its sale_id foreign key names wholesale_sales, which SQLite resolves by name when it
    /// enforces the key, not when the table is created.
    /// </summary>
    public static readonly string RebuildCreateWholesaleReturnsNew = Ddl("""
        CREATE TABLE wholesale_returns_new (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          return_number TEXT UNIQUE NOT NULL,
          sale_id INTEGER NOT NULL,
          party_type TEXT NOT NULL DEFAULT 'shop',
          customer_id INTEGER,
          customer_name TEXT,
          return_date TEXT NOT NULL,
          total REAL NOT NULL DEFAULT 0,
          refund_mode TEXT NOT NULL DEFAULT 'Balance',
          restock INTEGER NOT NULL DEFAULT 1,
          reason TEXT,
          created_by INTEGER,
          created_at TEXT NOT NULL,
          FOREIGN KEY (sale_id) REFERENCES wholesale_sales(id),
          FOREIGN KEY (created_by) REFERENCES users(id)
        )
""");

    /// <summary>
    /// Runs after RebuildCreateWholesaleReturnsNew. It lists thirteen target columns and selects
    /// thirteen values in matching order, with party_type again set to the literal 'shop' on every
    /// row. id and sale_id are copied unchanged, so each return still points at the same wholesale
    /// sale id.
    /// </summary>
    public static readonly string RebuildCopyWholesaleReturns = Ddl("""
        INSERT INTO wholesale_returns_new
          (id, return_number, sale_id, party_type, customer_id, customer_name,
           return_date, total, refund_mode, restock, reason, created_by,
           created_at)
        SELECT
           id, return_number, sale_id, 'shop', customer_id, customer_name,
           return_date, total, refund_mode, restock, reason, created_by,
           created_at
        FROM wholesale_returns
""");
}
