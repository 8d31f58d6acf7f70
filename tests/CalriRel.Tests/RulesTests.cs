/*
 * Unit tests for CalriRelOptionsValidator and EmailUtils that need no server. Problems starts from
 * Valid, a minimal option set with no problems, applies one change and returns the validator's
 * list, so each assertion counts the problems that single change causes. The remaining tests check
 * the message format of ValidateAndThrow and the rules of the HTML-to-text, address, content-type,
 * header and size helpers.
 */
using CalriRel.Models;
using CalriRel.Services;

namespace CalriRel.Tests;

public class RulesTests
{
    /// <summary>
    /// Reader None removes all reader checks, leaving Smtp:Host as the only required value.
    /// </summary>
    private static CalriRelOptions Valid() => new()
    {
        Reader = EmailReaderKind.None,
        Smtp = { Host = "smtp.calrirel.test" }
    };

    private static IReadOnlyList<string> Problems(Action<CalriRelOptions> change)
    {
        var options = Valid();
        change(options);
        return CalriRelOptionsValidator.Validate(options);
    }

    [Fact]
    public void ValidatorReportsEachBrokenRule()
    {
        Assert.Empty(Problems(_ => { }));
        // The maximum itself is allowed, while 0 and 601 each produce one problem, the range being
        // 1 to 600 seconds as the message further down states.
        Assert.Empty(Problems(o => o.TimeoutSeconds = CalriRelOptionsValidator.MaximumTimeoutSeconds));
        Assert.Single(Problems(o => o.TimeoutSeconds = 0));
        Assert.Single(Problems(o => o.TimeoutSeconds = 601));
        Assert.Single(Problems(o => o.MaxMessageSizeBytes = 0));
        Assert.Single(Problems(o => o.DefaultFrom = new EmailAddress("sin-arroba")));
        Assert.Single(Problems(o => o.DefaultReplyTo = new EmailAddress("a@")));
        Assert.Single(Problems(o => o.RedirectAllTo = "no es correo"));
        // An empty DefaultFrom address is not reported, unlike a malformed one.
        Assert.Empty(Problems(o => o.DefaultFrom = new EmailAddress("")));
        Assert.Equal(["Smtp:Port debe estar entre 1 y 65535."], Problems(o => o.Smtp.Port = 70000));
        Assert.Equal(["Smtp:Password es obligatorio cuando se indica Smtp:Username."], Problems(o => o.Smtp.Username = "usuario"));
        // A password without a username is accepted; a username without a password is not.
        Assert.Empty(Problems(o => o.Smtp.Password = "sin-usuario"));
        // Choosing POP3 with a host but port 0 produces exactly one problem, the port.
        Assert.Single(Problems(o => (o.Reader, o.Pop3.Host, o.Pop3.Port) = (EmailReaderKind.Pop3, "pop.calrirel.test", 0)));

        Assert.Equal(2, Problems(o => o.Provider = EmailProvider.Gmail).Count);
        Assert.Single(Problems(o => (o.Provider, o.Gmail.ImpersonatedUser, o.Gmail.ServiceAccountJsonPath) = (EmailProvider.Gmail, "no-es-correo", "clave.json")));
        // With true as the second argument, the missing service-account key is not reported, so
        // ImpersonatedUser alone is enough.
        Assert.Empty(CalriRelOptionsValidator.Validate(new CalriRelOptions { Provider = EmailProvider.Gmail, Gmail = { ImpersonatedUser = "a@calrirel.test" } }, true));
        Assert.Equal(4, Problems(o => o.Provider = EmailProvider.Microsoft365).Count);
        var graph = new CalriRelOptions
        {
            Provider = EmailProvider.Microsoft365,
            Microsoft365 = { TenantId = "t", ClientId = "c", UserId = "u", BaseUrl = "http://graph.calrirel.test/v1.0" }
        };
        // Likewise for Graph, only the non-HTTPS BaseUrl is reported and the missing ClientSecret
        // is not.
        Assert.Equal(["Microsoft365:BaseUrl debe ser una URL HTTPS absoluta."], CalriRelOptionsValidator.Validate(graph, true));
    }

    [Fact]
    public void ValidateAndThrowListsOneOrSeveralProblems()
    {
        CalriRelOptionsValidator.ValidateAndThrow(Valid());

        // A single problem becomes the whole message, with no heading line.
        var one = Assert.Throws<EmailConfigurationException>(() => CalriRelOptionsValidator.ValidateAndThrow(new CalriRelOptions { Reader = EmailReaderKind.None }));
        Assert.Equal("Smtp:Host es obligatorio para enviar por SMTP.", one.Message);
        Assert.Equal("configuration", one.Operation);

        var several = Assert.Throws<EmailConfigurationException>(() => CalriRelOptionsValidator.ValidateAndThrow(new CalriRelOptions { TimeoutSeconds = -1, Reader = EmailReaderKind.None }));
        // With several problems, the first line is a heading and each problem follows on its own
        // line prefixed "  - ", timeout before host.
        var lines = several.Message.Split(Environment.NewLine);
        Assert.Equal("La configuración de correo no es válida:", lines[0]);
        Assert.Equal(["  - TimeoutSeconds debe estar entre 1 y 600 segundos.", "  - Smtp:Host es obligatorio para enviar por SMTP."], lines[1..]);
    }

    [Fact]
    public void MailUtilitiesFollowTheirRules()
    {
        // Script and style blocks vanish with their content, entities are decoded, spaces around
        // the inner newline are trimmed, and the repeated <br> leaves no blank line.
        Assert.Equal("Título\nUno\ndos\nx < y", EmailUtils.HtmlToPlainText(
            "<h1>Título</h1><script>alert('x')</script><p>Uno   \n dos</p><br><br><style>p{}</style><div>x &lt; y</div>"));
        Assert.Equal(string.Empty, EmailUtils.HtmlToPlainText(null));

        Assert.True(EmailUtils.IsValidAddress("Nombre <a@calrirel.test>"));
        Assert.False(EmailUtils.IsValidAddress("a@"));
        Assert.False(EmailUtils.IsValidAddress("sin-arroba"));
        Assert.False(EmailUtils.IsValidAddress(" "));

        Assert.Equal("application/pdf", EmailUtils.GuessContentType("informe.PDF"));
        Assert.Equal("application/octet-stream", EmailUtils.GuessContentType("sin-extension"));
        Assert.Equal("application/octet-stream", EmailUtils.GuessContentType(null));

        // Surrounding spaces and letter case are ignored when checking a reserved header name.
        Assert.True(EmailUtils.IsReservedHeader(" subject "));
        Assert.False(EmailUtils.IsReservedHeader("X-Subject"));
        Assert.False(EmailUtils.IsSafeHeaderValue("a\rb"));

        var message = EmailMessage.Create().To("a@calrirel.test").Subject("ab").Html("ñ").Attach(new byte[3_000_000], "a.bin").Build();
        // 3,000,000 bytes take 4,000,000 Base64 characters, which the last term exceeds by 512;
        // "ab" and "ñ" each take two bytes in UTF-8, matching the two middle terms.
        Assert.Equal(2048 + 2 + 2 + 4_000_512, EmailUtils.EstimateSize(message));
    }
}
