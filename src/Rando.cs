/// <summary>
/// Generates pseudo-random numbers from two 16-bit multiply-with-carry states. Seed sets one state
/// from the caller's value and the other to a fixed constant, so the same seed repeats the same
/// sequence. Each draw advances both states and joins them into 32 bits.
/// </summary>
public class Rando
{
    public uint seed { get; private set; }

    private const uint SEED_W = 1001395672;

    private uint m_w;
    private uint m_z;

    public void Seed(uint z)
    {
        seed = z;
        m_w = SEED_W;
        m_z = z;
    }

    public uint UNRand()
    {
        return rand();
    }

    public int NRand(int nMax)
    {
        // An nMax of 0 throws DivideByZeroException.
        return nrand() % nMax;
    }

    private int nrand()
    {
        int i = (int)rand();
        if (i < 0)
            return -i;
        return i;
    }

    private uint rand()
    {
        // Each state becomes its multiplier times its low 16 bits plus its high 16 bits as carry;
        // the sums wrap at 2^32.
        m_z = 36969 * (m_z & 65535) + (m_z >> 16);
        m_w = 18000 * (m_w & 65535) + (m_w >> 16);
        return (m_z << 16) + m_w;
    }
}
