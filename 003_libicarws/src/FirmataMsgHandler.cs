/*
 * Declares the callback type that receives a raw Firmata message as bytes.
 */
namespace libicarws
{
    public delegate void FirmataMsgHandler(byte[] msg);
}
