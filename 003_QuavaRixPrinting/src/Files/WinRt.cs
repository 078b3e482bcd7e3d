using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace QuavaRix.Printing.Files;

/// <summary>
/// The few Windows Runtime calls the share sheet needs, made through the interfaces' vtables:
/// strings, activation factories, the window's <c>DataTransferManager</c>, a file as an
/// <c>IStorageItem</c>, and the two small objects Windows calls back into (the data-requested
/// handler and a one-item <c>IIterable&lt;IStorageItem&gt;</c>).
/// </summary>
/// <remarks>Slot numbers count from 0: IUnknown 0-2, IInspectable 3-5, an interface's own methods from 6.</remarks>
internal static unsafe class WinRt
{
    private static readonly Guid IUnknown = new("00000000-0000-0000-C000-000000000046");
    private static readonly Guid IInspectable = new("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90");
    private static readonly Guid IAgileObject = new("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90");
    private static readonly Guid IAsyncInfo = new("00000036-0000-0000-C000-000000000046");
    private static readonly Guid IDataTransferManagerInterop = new("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8");
    private static readonly Guid IDataTransferManager = new("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");
    private static readonly Guid IStorageFileStatics = new("5984C710-DAF2-43C8-8BB4-A4D3EACFD03F");
    private static readonly Guid IStorageItem = new("4207A996-CA2F-42F7-BDE8-8B10457A7F30");
    private static readonly Guid DataRequestedHandler = new("EC6F9CC8-46D0-5E0E-B4D2-7D7773AE37A0");
    private static readonly Guid IIterableStorageItem = new("BB8B8418-65D1-544B-B083-6D172F568C73");
    private static readonly Guid IIteratorStorageItem = new("05B487C2-3830-5D3C-98DA-25FA11542DBD");

    private const int NoInterface = unchecked((int)0x80004002);
    private const int Bounds = unchecked((int)0x8000000B);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    internal static extern int WindowsCreateString(string source, uint length, out nint handle);

    [DllImport("combase.dll")]
    internal static extern int WindowsDeleteString(nint handle);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint classId, in Guid iid, out nint factory);

    /// <summary>Throws the exception an HRESULT stands for; success codes pass.</summary>
    internal static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    internal static void Release(nint unknown)
    {
        if (unknown != 0) Marshal.Release(unknown);
    }

    private static nint Slot(nint unknown, int slot) => (*(nint**)unknown)[slot];

    private static nint Factory(string runtimeClass, Guid iid)
    {
        using var name = new HString(runtimeClass);
        Check(RoGetActivationFactory(name.Handle, iid, out var factory));
        return factory;
    }

    private static nint Query(nint unknown, Guid iid)
    {
        Check(Marshal.QueryInterface(unknown, in iid, out var result));
        return result;
    }

    /// <summary>The file at <paramref name="path"/> as an <c>IStorageItem</c>, owned by the caller.</summary>
    internal static nint StorageItemFromPath(string path)
    {
        var statics = Factory("Windows.Storage.StorageFile", IStorageFileStatics);
        nint operation = 0, info = 0, file = 0;
        try
        {
            using var name = new HString(path);
            // IStorageFileStatics.GetFileFromPathAsync
            Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(statics, 6))(statics, name.Handle, &operation));
            info = Query(operation, IAsyncInfo);
            int status;
            // IAsyncInfo.get_Status: 0 started, 1 completed, 2 cancelled, 3 error. The lookup is quick and
            // runs off this thread, so it is waited for here.
            while (true)
            {
                Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(info, 7))(info, &status));
                if (status != 0) break;
                Thread.Sleep(5);
            }
            if (status == 3)
            {
                int error;
                Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(info, 8))(info, &error));
                Check(error);
            }
            // IAsyncOperation<StorageFile>.GetResults
            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(operation, 8))(operation, &file));
            return Query(file, IStorageItem);
        }
        finally
        {
            Release(file);
            Release(info);
            Release(operation);
            Release(statics);
        }
    }

    /// <summary>
    /// The window's <c>DataTransferManager</c>, with a handler that calls back the share sheet behind
    /// <paramref name="sheet"/> (a <see cref="GCHandle"/>) whenever the sheet asks for data.
    /// </summary>
    internal static nint ListenForDataRequests(nint window, nint sheet)
    {
        var interop = Factory("Windows.ApplicationModel.DataTransfer.DataTransferManager", IDataTransferManagerInterop);
        nint manager = 0;
        var handler = Callback.New(Callback.HandlerTable, sheet, 0);
        try
        {
            var iid = IDataTransferManager;
            // IDataTransferManagerInterop.GetForWindow
            Check(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)Slot(interop, 3))(interop, window, &iid, &manager));
            long token;
            // IDataTransferManager.add_DataRequested; the manager keeps its own reference to the handler.
            Check(((delegate* unmanaged[Stdcall]<nint, nint, long*, int>)Slot(manager, 6))(manager, handler, &token));
            return manager;
        }
        catch
        {
            Release(manager);
            throw;
        }
        finally
        {
            Release(handler);
            Release(interop);
        }
    }

    internal static void ShowShareUIForWindow(nint window)
    {
        var interop = Factory("Windows.ApplicationModel.DataTransfer.DataTransferManager", IDataTransferManagerInterop);
        try
        {
            // IDataTransferManagerInterop.ShowShareUIForWindow
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(interop, 4))(interop, window));
        }
        finally
        {
            Release(interop);
        }
    }

    /// <summary>Puts the title and the one file into the data package the sheet asked for.</summary>
    internal static void FillDataRequest(nint args, string title, nint storageItem)
    {
        nint request = 0, package = 0, properties = 0, items = 0;
        try
        {
            // IDataRequestedEventArgs.get_Request, IDataRequest.get_Data, IDataPackage.get_Properties
            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(args, 6))(args, &request));
            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(request, 6))(request, &package));
            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(package, 7))(package, &properties));
            using (var name = new HString(title))
            {
                // IDataPackagePropertySet.put_Title
                Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(properties, 7))(properties, name.Handle));
            }
            Marshal.AddRef(storageItem);
            items = Callback.New(Callback.IterableTable, 0, storageItem);
            // IDataPackage.SetStorageItemsReadOnly
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(package, 22))(package, items));
        }
        finally
        {
            Release(items);
            Release(properties);
            Release(package);
            Release(request);
        }
    }

    /// <summary>
    /// The objects Windows calls back into, laid out as COM expects: a vtable pointer first, then a
    /// reference count, the share sheet's handle (for the handler), the one item, and the iterator's
    /// position.
    /// </summary>
    private static class Callback
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Object
        {
            public nint* Table;
            public int References;
            public nint Sheet;
            public nint Item;
            public int Position;
        }

        internal static readonly nint* HandlerTable = Table(false,
            (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&QueryHandler,
            (nint)(delegate* unmanaged[Stdcall]<nint, nint, nint, int>)&Invoke);

        internal static readonly nint* IterableTable = Table(true,
            (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&QueryIterable,
            (nint)(delegate* unmanaged[Stdcall]<nint, nint*, int>)&First);

        private static readonly nint* IteratorTable = Table(true,
            (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&QueryIterator,
            (nint)(delegate* unmanaged[Stdcall]<nint, nint*, int>)&Current,
            (nint)(delegate* unmanaged[Stdcall]<nint, byte*, int>)&HasCurrent,
            (nint)(delegate* unmanaged[Stdcall]<nint, byte*, int>)&MoveNext,
            (nint)(delegate* unmanaged[Stdcall]<nint, uint, nint*, uint*, int>)&GetMany);

        /// <summary>A vtable that lives as long as the process: QueryInterface, AddRef, Release, then
        /// (for an inspectable) the three IInspectable slots, then the interface's own methods. A
        /// handler is a plain IUnknown.</summary>
        private static nint* Table(bool inspectable, nint query, params nint[] own)
        {
            var size = 3 + (inspectable ? 3 : 0) + own.Length;
            var table = (nint*)NativeMemory.Alloc((nuint)(size * sizeof(nint)));
            var i = 0;
            table[i++] = query;
            table[i++] = (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&AddRef;
            table[i++] = (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&ReleaseObject;
            if (inspectable)
            {
                table[i++] = (nint)(delegate* unmanaged[Stdcall]<nint, uint*, Guid**, int>)&GetIids;
                table[i++] = (nint)(delegate* unmanaged[Stdcall]<nint, nint*, int>)&GetRuntimeClassName;
                table[i++] = (nint)(delegate* unmanaged[Stdcall]<nint, int*, int>)&GetTrustLevel;
            }
            foreach (var method in own) table[i++] = method;
            return table;
        }

        /// <summary>A new object with one reference, owned by the caller.</summary>
        internal static nint New(nint* table, nint sheet, nint item)
        {
            var o = (Object*)NativeMemory.AllocZeroed((nuint)sizeof(Object));
            o->Table = table;
            o->References = 1;
            o->Sheet = sheet;
            o->Item = item;
            return (nint)o;
        }

        private static int Query(nint self, Guid* iid, nint* result, Guid own, bool inspectable)
        {
            if (*iid == IUnknown || *iid == IAgileObject || *iid == own || (inspectable && *iid == IInspectable))
            {
                Interlocked.Increment(ref ((Object*)self)->References);
                *result = self;
                return 0;
            }
            *result = 0;
            return NoInterface;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int QueryHandler(nint self, Guid* iid, nint* result) => Query(self, iid, result, DataRequestedHandler, false);

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int QueryIterable(nint self, Guid* iid, nint* result) => Query(self, iid, result, IIterableStorageItem, true);

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int QueryIterator(nint self, Guid* iid, nint* result) => Query(self, iid, result, IIteratorStorageItem, true);

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static uint AddRef(nint self) => (uint)Interlocked.Increment(ref ((Object*)self)->References);

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static uint ReleaseObject(nint self)
        {
            var o = (Object*)self;
            var left = Interlocked.Decrement(ref o->References);
            if (left == 0)
            {
                WinRt.Release(o->Item);
                NativeMemory.Free(o);
            }
            return (uint)left;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int GetIids(nint self, uint* count, Guid** iids)
        {
            *count = 0;
            *iids = null;
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int GetRuntimeClassName(nint self, nint* name)
        {
            *name = 0;
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int GetTrustLevel(nint self, int* level)
        {
            *level = 0;
            return 0;
        }

        /// <summary>TypedEventHandler&lt;DataTransferManager, DataRequestedEventArgs&gt;.Invoke.</summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int Invoke(nint self, nint sender, nint args)
        {
            try
            {
                if (GCHandle.FromIntPtr(((Object*)self)->Sheet).Target is WindowsShareSheet sheet) sheet.Provide(args);
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        /// <summary>IIterable.First: an iterator over the same one item.</summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int First(nint self, nint* iterator)
        {
            var item = ((Object*)self)->Item;
            Marshal.AddRef(item);
            *iterator = New(IteratorTable, 0, item);
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int Current(nint self, nint* item)
        {
            var o = (Object*)self;
            if (o->Position != 0)
            {
                *item = 0;
                return Bounds;
            }
            Marshal.AddRef(o->Item);
            *item = o->Item;
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int HasCurrent(nint self, byte* has)
        {
            *has = ((Object*)self)->Position == 0 ? (byte)1 : (byte)0;
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int MoveNext(nint self, byte* has)
        {
            var o = (Object*)self;
            if (o->Position == 0) o->Position = 1;
            *has = 0;
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        private static int GetMany(nint self, uint capacity, nint* items, uint* actual)
        {
            var o = (Object*)self;
            *actual = 0;
            if (o->Position == 0 && capacity > 0)
            {
                Marshal.AddRef(o->Item);
                items[0] = o->Item;
                o->Position = 1;
                *actual = 1;
            }
            return 0;
        }
    }
}
