/* Stand-in for the native arithma.dll that 002 ArithmaCall calls: RSA key arithmetic on hex
   strings, done with GMP. Built as libarithma.so beside the assemblies, where Mono finds it for
   [DllImport("arithma.dll")]. Inputs are hex strings; each result is written as upper-case hex of
   whole bytes into the caller's buffer (1000 characters with the terminating NUL). Returns 1 on
   success, 2 for bad input, 3 when a result does not fit. */
#include <gmp.h>
#include <string.h>
#include <ctype.h>

#define OUT_SIZE 1000

static int read_hex(mpz_t x, const char *s)
{
    if (s == NULL || *s == 0)
        return 0;
    return mpz_set_str(x, s, 16) == 0 && mpz_sgn(x) > 0;
}

static int write_hex(char *out, const mpz_t x)
{
    char buf[2 * OUT_SIZE + 2];
    size_t n = mpz_sizeinbase(x, 16);
    if (n + 2 > sizeof(buf))
        return 0;
    mpz_get_str(buf + 1, 16, x);
    n = strlen(buf + 1);
    char *hex = buf + 1;
    if (n % 2 != 0) {
        buf[0] = '0';
        hex = buf;
        n++;
    }
    if (n + 1 > OUT_SIZE)
        return 0;
    for (size_t i = 0; i < n; i++)
        out[i] = (char)toupper((unsigned char)hex[i]);
    out[n] = 0;
    return 1;
}

/* n = p*q, d = e^-1 mod (p-1)(q-1) */
char CalcME(const char *p, const char *q, const char *pubex, char *mod, char *priex)
{
    mpz_t P, Q, E, N, D, PHI, P1, Q1;
    char ret = 2;
    mpz_inits(P, Q, E, N, D, PHI, P1, Q1, NULL);
    if (read_hex(P, p) && read_hex(Q, q) && read_hex(E, pubex)) {
        mpz_mul(N, P, Q);
        mpz_sub_ui(P1, P, 1);
        mpz_sub_ui(Q1, Q, 1);
        mpz_mul(PHI, P1, Q1);
        if (mpz_invert(D, E, PHI))
            ret = write_hex(mod, N) && write_hex(priex, D) ? 1 : 3;
    }
    mpz_clears(P, Q, E, N, D, PHI, P1, Q1, NULL);
    return ret;
}

/* dp = d mod (p-1), dq = d mod (q-1), qinv = q^-1 mod p */
char Calc5(const char *p, const char *q, const char *pubex, char *dp, char *dq, char *qinv)
{
    mpz_t P, Q, E, D, PHI, P1, Q1, DP, DQ, QI;
    char ret = 2;
    mpz_inits(P, Q, E, D, PHI, P1, Q1, DP, DQ, QI, NULL);
    if (read_hex(P, p) && read_hex(Q, q) && read_hex(E, pubex)) {
        mpz_sub_ui(P1, P, 1);
        mpz_sub_ui(Q1, Q, 1);
        mpz_mul(PHI, P1, Q1);
        if (mpz_invert(D, E, PHI) && mpz_invert(QI, Q, P)) {
            mpz_mod(DP, D, P1);
            mpz_mod(DQ, D, Q1);
            ret = write_hex(dp, DP) && write_hex(dq, DQ) && write_hex(qinv, QI) ? 1 : 3;
        }
    }
    mpz_clears(P, Q, E, D, PHI, P1, Q1, DP, DQ, QI, NULL);
    return ret;
}
