/*
 * Maps each drive letter onto one bit of a 32-bit unsigned mask, A at bit 0 through Z at bit 25
 * (0x02000000), so a set of drives combines with bitwise OR. Unknown is the empty mask.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public enum DriveBits : uint
    {
        Unknown = 0x00000000u,
        A = 0x00000001u,
        B = 0x00000002u,
        C = 0x00000004u,
        D = 0x00000008u,
        E = 0x00000010u,
        F = 0x00000020u,
        G = 0x00000040u,
        H = 0x00000080u,
        I = 0x00000100u,
        J = 0x00000200u,
        K = 0x00000400u,
        L = 0x00000800u,
        M = 0x00001000u,
        N = 0x00002000u,
        O = 0x00004000u,
        P = 0x00008000u,
        Q = 0x00010000u,
        R = 0x00020000u,
        S = 0x00040000u,
        T = 0x00080000u,
        U = 0x00100000u,
        V = 0x00200000u,
        W = 0x00400000u,
        X = 0x00800000u,
        Y = 0x01000000u,
        Z = 0x02000000u,
    }
}
