/*
 * Scrambles a 64-bit value through a chain of 32-bit operations, each picked by one digit of a
 * code string. ApplicaAlgoritmo keeps no state between calls. Each digit rotates, reorders the
 * bytes of, or complements the running value, and the result of each step is the input of the
 * next.
 */
using System;

namespace Brarito.VirtualConfigurator
{
    public class Crypt
    {
        // Esegue le operazioniin ordine di posizioneparametro
        // password è il dato da cifrare
        // operazioni è la stringa contenente le operazioni da eseguire
        public static Int64 ApplicaAlgoritmo(Int64 password, String operazioni)
        {
            int i = 0;
            bool primoPasso = true;
            Int64 eax = 0;
            Int64 ebx = 0;

            // An empty operazioni string, or one with no digit 1 to 9, leaves the loop with eax at
            // 0, so the method returns 0.
            for (i = 0; i < operazioni.Length; i++)
            {
                char op = operazioni[i];
                // Masking at the top of each pass removes the bits that the previous shift or
                // complement pushed above bit 31. On the first step password is loaded after this
                // mask, so it enters unmasked.
                eax = eax & 0xffffffff;
                ebx = ebx & 0xffffffff;
                switch (op)
                {
                    // Rotates right by 7 within 32 bits: the high 25 bits move down and the low 7
                    // bits go to the top. For example, 0x00000081 gives 0x02000001 once the bit
                    // shifted past bit 31 is masked off.
                    case '1':   // RCR dato,7Hh
                        {
                            if (primoPasso) ebx = password;
                            eax = ebx & 0xffffff80;
                            eax = eax >> 7;
                            ebx = ebx << 25;
                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    // Same scheme as '1', rotating right by 4; case '3' rotates right by 3.
                    case '2':   // RCR dato,4Hh  
                        {
                            if (primoPasso) ebx = password;     
                            eax = ebx & 0xFFFFFFF0;
                            eax = eax >> 4;
                            ebx = ebx << 28;
                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    case '3':   // RCR dato,3Hh
                        {
                            if (primoPasso) ebx = password;     
                            eax = ebx & 0xFFFFFFF8;
                            eax = eax >> 3;
                            ebx = ebx << 29;
                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    // Rotates left by 1: bit 31 wraps to bit 0, and the copy pushed to bit 32 is
                    // cut by the next mask. Cases '5' and '6' rotate left by 5 and 12 the same
                    // way.
                    case '4':   // RCL dato,1h
                        {
                            if (primoPasso) ebx = password;
                            eax = ebx << 1;
                            ebx = ebx >> 31;
                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    case '5':   // RCL dato,5h
                        {
                            if (primoPasso) ebx = password;
                            eax = ebx << 5;
                            ebx = ebx >> 27;
                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    case '6':   // RCL dato,0Ch
                        {
                            if (primoPasso) ebx = password;     
                            eax = ebx << 12;
                            ebx = ebx >> 20;
                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    // Moves byte 0 to byte 3, byte 3 to byte 2 and byte 2 to byte 0, and keeps
                    // byte 1, so 0x44332211 becomes 0x11442233.
                    case '7':   // XCHG [BYTE2 BYTE3 BYTE4]
                        {
                            if (primoPasso) ebx = password;     

                            eax = ebx & 0xFF00;
                            eax += ((ebx & 0xFF) << 24);
                            eax += ((ebx & 0xFF0000) >> 16);

                            ebx = (ebx & 0xFF000000) >> 8;
                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    // Moves the low 16 bits to the top, byte 3 to byte 0 and byte 2 to byte 1, so
                    // 0x44332211 becomes 0x22113344.
                    case '8':   // ROL dato,10h
                        {
                            if (primoPasso) ebx = password;     

                            eax = ebx & 0xFFFF;
                            eax = eax << 16;
                            eax = eax + (ebx >> 24);

                            ebx = ebx & 0xFF0000;
                            ebx = ebx >> 8;

                            eax += ebx;
                            primoPasso = false;
                        }
                        break;
                    // The 64-bit complement also sets the upper 32 bits, which the next mask or
                    // the final one removes, so 0x0000FFFF ends as 0xFFFF0000.
                    case '9':   // NOT dato
                        {
                            if (primoPasso) ebx = password;

                            eax = ~ebx ;
                            primoPasso = false;
                        }
                        break;
                    // Any other character passes the value through and leaves primoPasso set. A
                    // non-digit before the first digit therefore yields 0, and the password is
                    // still loaded at the first digit.
                    default:
                        eax = ebx;
                        break;
                }
                ebx = eax;
            }
            // Only the low 32 bits of the last step are returned.
            return eax & 0xFFFFFFFF;
        }
    }
}
