using System;
namespace prineTia.Framework;

/// <summary>
/// A generic base class that implements IDisposable
/// </summary>
public abstract class IDisposableBase : IDisposable
{
    public void Dispose()
    {
        // Process memory deallocation for managed code
        Dispose(true);

        // Suppress the finalizer since deallocation has already been processed
        GC.SuppressFinalize(this);
    }

    // Destructor (tildes symbol defines a destructor)
    ~IDisposableBase()
    {
        Dispose(false);
    }

    // Process the memory de-allocation; overridden by derived classes
    protected virtual void Dispose(bool disposing_)
    {
    }
}
