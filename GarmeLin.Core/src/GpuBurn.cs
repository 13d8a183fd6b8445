/*
 * Loads a chosen hardware GPU with a Direct3D 11 compute shader running on a background thread,
 * and reports through Lost when the GPU stops answering. Start picks the adapter, the private
 * constructor creates the device, shader, a 1024-float structured buffer with its view and an
 * event query, then starts the thread. Loop dispatches batches, waits on the event query and
 * resizes the next batch. Dispose stops the thread before releasing the Direct3D objects, which
 * the constructor, Loop and Dispose share.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;

namespace GarmeLin.Core;

/// <summary>
/// GPU burn (Direct3D 11 compute). Each shader invocation does 2048 sin/cos
/// iterations. The loop adapts the number of dispatches so that each batch takes 50–100 ms
/// (under Windows's 2 s TDR), whatever the GPU. If the GPU does not finish within 5 s or
/// the device is lost, <see cref="Lost"/> becomes true.
/// </summary>
public sealed class GpuBurn : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _ctx;
    private readonly ID3D11ComputeShader _cs;
    private readonly ID3D11Buffer _buf;
    private readonly ID3D11UnorderedAccessView _uav;
    private readonly ID3D11Query _done;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _stop;
    private bool _disposed;

    /// <summary>
    /// Each group runs 256 invocations; every result is stored at id.x &amp; 1023, so any dispatch
    /// count fits the 1024-element buffer and the loop's result stays in use.
    /// </summary>
    private const string Shader = "RWStructuredBuffer<float> o : register(u0);\n[numthreads(256, 1, 1)]\nvoid main(uint3 id : SV_DispatchThreadID)\n{\n    float a = id.x * 0.0001;\n    [loop] for (int i = 0; i < 2048; i++) { a = sin(a) * cos(a) + a * 0.5 + 0.0001; }\n    o[id.x & 1023] = a;\n}";

    public string AdapterName { get; }
    public bool Lost { get; private set; }

    private GpuBurn(IDXGIAdapter1 adapter, string name)
    {
        _stop = new CancellationTokenSource();
        AdapterName = name;
        D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.None,
            new[] { FeatureLevel.Level_11_0 }, out _device, out _ctx).CheckError();
        try
        {
            var blob = Vortice.D3DCompiler.Compiler.Compile(Shader, "main", "burn.hlsl", "cs_5_0");
            _cs = _device.CreateComputeShader(blob.Span);
            // 4096 bytes with a 4-byte stride give 1024 floats, matching the view's 1024 elements
            // and the shader's & 1023 mask.
            _buf = _device.CreateBuffer(new BufferDescription(4096,
                    BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None,
                    ResourceOptionFlags.BufferStructured, 4),
                (SubresourceData?)null);
            _uav = _device.CreateUnorderedAccessView(_buf,
                new UnorderedAccessViewDescription(_buf, Format.Unknown, 0, 1024,
                    BufferUnorderedAccessViewFlags.None));
            _done = _device.CreateQuery(new QueryDescription(QueryType.Event));
        }
        catch
        {
            // When compiling or creating a resource throws, the objects already made are released
            // before rethrowing; the null-conditional calls cover those not yet assigned.
            _uav?.Dispose(); _buf?.Dispose(); _cs?.Dispose(); _ctx.Dispose(); _device.Dispose();
            throw;
        }

        _thread = new Thread(Loop) { IsBackground = true, Name = "gpu" };
        _thread.Start();
    }

    /// <summary>The hardware adapter with the most dedicated memory; null if there is no usable one.
    /// <paramref name="vendorId"/> — NVIDIA by default (4318).</summary>
    public static GpuBurn? Start(uint vendorId = 0x10DEu)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            IDXGIAdapter1? adapter = null;
            ulong best = 0;
            string name = "";
            // Keeps only the non-software adapter of the wanted vendor with the largest dedicated
            // memory; every rejected or replaced adapter is disposed at once, so only the winner
            // is held after the loop.
            for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
            {
                var d = a.Description1;
                if ((d.Flags & AdapterFlags.Software) == 0 && d.VendorId == vendorId
                    && d.DedicatedVideoMemory > best)
                {
                    adapter?.Dispose();
                    adapter = a;
                    best = d.DedicatedVideoMemory;
                    name = d.Description;
                }
                else a.Dispose();
            }
            if (adapter is null) return null;
            // The adapter is disposed when the constructor returns or throws; any exception,
            // device creation included, makes Start return null.
            using (adapter) return new GpuBurn(adapter, name);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Loop()
    {
        // Starts at 64 groups of 256 threads, 16,384 invocations per batch.
        uint dispatches = 64;
        var sw = new System.Diagnostics.Stopwatch();
        try
        {
            _ctx.CSSetShader(_cs);
            _ctx.CSSetUnorderedAccessView(0, _uav, uint.MaxValue);
            while (!_stop.IsCancellationRequested)
            {
                sw.Restart();
                _ctx.Dispatch(dispatches, 1, 1);
                _ctx.End(_done);
                _ctx.Flush();
                // Polls the event query every millisecond; a batch unfinished after 5 s, or a
                // device-removed reason, marks the GPU lost and ends the thread.
                while (!_ctx.IsDataAvailable(_done) && !_stop.IsCancellationRequested)
                {
                    if (sw.Elapsed.TotalSeconds > 5 || _device.DeviceRemovedReason.Failure)
                    {
                        Lost = true;
                        return;
                    }
                    Thread.Sleep(1);
                }

                double ms = sw.Elapsed.TotalMilliseconds;
                // Doubles the batch below 50 ms and halves it above 100 ms, within 1 to 65535
                // groups, the per-dimension dispatch limit. Example: 64 groups in 20 ms → 128; 40
                // ms → 256; 120 ms → 128.
                if (ms < 50 && dispatches < 65535) dispatches = Math.Min(65535u, dispatches * 2);
                else if (ms > 100 && dispatches > 1) dispatches /= 2;
            }
        }
        catch (Exception)
        {
            // Any Direct3D exception inside the loop also counts as a lost GPU.
            Lost = true;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        // Waits up to 5 s for the loop; if it is still running, the Direct3D objects are left
        // undisposed so the thread never touches released ones.
        if (!_thread.Join(5000)) return;
        _done.Dispose();
        _uav.Dispose();
        _buf.Dispose();
        _cs.Dispose();
        _ctx.Dispose();
        _device.Dispose();
    }
}
