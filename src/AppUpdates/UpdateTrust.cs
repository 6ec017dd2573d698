/*
 * Exposes one compile-time constant holding a PEM-encoded public key for other code to load.
 */
namespace AppUpdates;

/// <summary>
/// The public key used to verify updates.
/// </summary>
public static class UpdateTrust
{
    /// <summary>
    /// The raw string literal drops the indentation set by its closing quotes, so each PEM line
    /// starts at column zero; being const, the text is copied into every assembly that uses it.
    /// </summary>
    public const string PublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA7re94fqiCpwJejE7Ib1B
        QKaCS4aFEhAYjYhcSrMFsdT+lp7ujh6LlLrFkTttZgOw7+9Fk8PIHb7qzqhucErD
        KK893crNfck+dGbCeJEihLKee0pjoksBdOkVfpxssn4ogi/6Ibde4h1qPlM1c22S
        oq3nc4pKGSLL4qZ15sYMtMDwZJfh9MWYzP6Ro9nhqbCSq0Ot2n8zu2PNVbnTSdTI
        KmaKuzOXmJBTSY+i2HxmnlSYbh/osnFm+ViiDvWEoFKVWVPPCULp7MnFVX1yiGpq
        9ve5E0pzOn/EszQFqz8oqrzaKBFs21i9YKRcrbrBNurQ+oQ3piSuBZYGLEu1jKXz
        RkSvTrPJoB4W4ZX7auDYLh/nD2ClOHyvkU6gRzz7zRFlt53IxQuJDGWwChXpzfb1
        cl/tibqfvjJB51eSG1BLLPpyOVh9vaZa6/MscCGtTouwvIsl4bAaosfx09PONNEC
        Glc4j541PU/txM9Xw275XiYHm0eCuieNt+wu0YpoU/w5AgMBAAE=
        -----END PUBLIC KEY-----
        """;
}
