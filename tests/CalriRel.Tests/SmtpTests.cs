/*
 * Tests the SMTP sender: test mode, the complete MIME message, redirection, refused messages,
 * connection failure and the send shortcuts. Most tests send to the local mail server through
 * LocalMail.Service and read the delivered message back with the same service, where headers such
 * as X-RcptTo and X-MailFrom show the SMTP envelope recipients and sender. The first test instead
 * builds a sender through AddCalriRelSmtp with TestMode on.
 */
using CalriRel.Extensions;
using CalriRel.Interfaces;
using CalriRel.Models;
using CalriRel.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CalriRel.Tests;

public class SmtpTests
{
    [Fact]
    public async Task TestModeSimulatesTheSendAndStillValidates()
    {
        var sender = new ServiceCollection()
            .AddCalriRelSmtp(o =>
            {
                o.Smtp.Host = "smtp.calrirel.test";
                o.DefaultFrom = "remitente@calrirel.test";
                o.Reader = EmailReaderKind.None;
                o.TestMode = true;
            })
            .BuildServiceProvider()
            .GetRequiredService<IEmailSender>();

        var result = await sender.SendAsync(EmailMessage.Create().To("a@calrirel.test").Subject("Hola")
            .Html("<p>Hola</p>").Attach([1, 2, 3], "datos.bin"));

        // A simulated send reports Accepted and WasSimulated, with a message id in the sender's
        // domain.
        Assert.Equal(EmailSendStatus.Accepted, result.Status);
        Assert.True(result.WasSimulated);
        Assert.EndsWith("@calrirel.test", result.MessageId);
        // A message with no recipient still throws, so test mode keeps validating before
        // simulating.
        await Assert.ThrowsAsync<EmailConfigurationException>(() => sender.SendAsync(EmailMessage.Create().Subject("Nadie")));
    }

    [Fact]
    public async Task SendBuildsTheWholeMimeMessage()
    {
        var service = LocalMail.Service();
        var subject = LocalMail.Tag("Completo");
        // A temporary file is attached by path under an explicit name, "informe.txt".
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "contenido del fichero");
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        var result = await service.SendAsync(EmailMessage.Create()
            .To("para@calrirel.test", "Para").Cc("copia@calrirel.test").Bcc("oculta@calrirel.test")
            .Subject(subject)
            .Html("<h1>Título</h1><p>Primer párrafo</p><img src=\"cid:logo\">")
            .Attach(file, "informe.txt")
            .Inline(image, "logo.png", "logo")
            .Header("X-Plantilla", "bienvenida")
            .Priority(EmailPriority.High)
            .ReadReceipt()
            .InReplyTo("<previo@calrirel.test>"));

        var detail = await service.GetMessageAsync(Assert.Single(await LocalMail.FindAsync(service, subject)).Id);
        Assert.True(result.IsSuccess);
        Assert.Equal(result.MessageId, detail.MessageId);
        // No text body was given, so the text part is derived from the HTML, which drops the
        // image.
        Assert.Equal("Título\nPrimer párrafo", detail.TextBody?.ReplaceLineEndings("\n").Trim());
        Assert.Contains("<h1>Título</h1>", detail.HtmlBody);
        Assert.Equal("Para", Assert.Single(detail.To).Name);
        Assert.Equal("copia@calrirel.test", Assert.Single(detail.Cc).Address);
        // Bcc does not appear in the headers; only X-RcptTo shows that it was part of the
        // envelope.
        Assert.Empty(detail.Bcc);
        Assert.Contains("oculta@calrirel.test", detail.Headers["X-RcptTo"]);
        Assert.Equal("bienvenida", detail.Headers["X-Plantilla"]);
        Assert.Equal(LocalMail.Sender, detail.Headers["Disposition-Notification-To"]);
        // The angle brackets given to InReplyTo are not part of the value read back.
        Assert.Equal("previo@calrirel.test", detail.InReplyTo);
        // High priority is written as the Priority header value "urgent".
        Assert.Equal("urgent", detail.Headers["Priority"]);
        // Order() sorts the names, so the assertion does not depend on the order of MIME parts.
        Assert.Equal(["informe.txt", "logo.png"], detail.Attachments.Select(a => a.FileName).Order());
        Assert.Equal("logo", detail.Attachments.Single(a => a.IsInline).ContentId);
        Assert.True(detail.HasAttachments);
    }

    [Fact]
    public async Task RedirectionAndEnvelopeSenderChangeOnlyTheEnvelope()
    {
        var redirected = LocalMail.Service(more: o =>
        {
            o.RedirectAllTo = "desvio@calrirel.test";
            o.Smtp.EnvelopeFrom = "rebotes@calrirel.test";
        });
        var subject = LocalMail.Tag("Desviado");

        await redirected.SendAsync(EmailMessage.Create().To("real@calrirel.test").Cc("otro@calrirel.test")
            .Bcc("oculto@calrirel.test").Subject(subject).Text("texto"));

        var detail = await redirected.GetMessageAsync(Assert.Single(await LocalMail.FindAsync(redirected, subject)).Id);
        // The envelope and the To header carry only the redirect address, Cc is emptied, the
        // original To and Cc addresses are kept in a header, Bcc is only counted, and the envelope
        // sender changes while From stays.
        Assert.Equal("desvio@calrirel.test", detail.Headers["X-RcptTo"]);
        Assert.Equal("desvio@calrirel.test", Assert.Single(detail.To).Address);
        Assert.Empty(detail.Cc);
        Assert.Equal("real@calrirel.test, otro@calrirel.test", detail.Headers[MimeMessageBuilder.OriginalRecipientsHeader]);
        Assert.Equal("1", detail.Headers["X-CalriRel-Original-Bcc-Count"]);
        Assert.Equal("rebotes@calrirel.test", detail.Headers["X-MailFrom"]);
        Assert.Equal(LocalMail.Sender, detail.From?.Address);
    }

    [Fact]
    public async Task MessagesThatMustNotLeaveAreRefused()
    {
        // A 10,000-byte limit, which the 20,000-byte attachment below exceeds.
        var service = LocalMail.Service(more: o => o.MaxMessageSizeBytes = 10_000);
        var to = EmailMessage.Create().To("a@calrirel.test");

        // A CR LF inside the subject could add a Bcc header, so the send is refused.
        await Assert.ThrowsAsync<EmailConfigurationException>(() => service.SendAsync(to.Subject("a\r\nBcc: x@calrirel.test")));
        await Assert.ThrowsAsync<EmailConfigurationException>(() => service.SendAsync(EmailMessage.Create().To("a@calrirel.test").Subject("s").Header("X-Tag", "a\nb")));
        // Message-ID is a reserved header and cannot be set through Header.
        await Assert.ThrowsAsync<EmailConfigurationException>(() => service.SendAsync(EmailMessage.Create().To("a@calrirel.test").Subject("s").Header("Message-ID", "x")));
        await Assert.ThrowsAsync<EmailConfigurationException>(() => service.SendAsync(EmailMessage.Create().To("a@calrirel.test").Subject("s").Attach(new byte[20_000], "grande.bin")));
        // Attaching a path that does not exist is refused as a configuration error.
        await Assert.ThrowsAsync<EmailConfigurationException>(() => service.SendAsync(EmailMessage.Create().To("a@calrirel.test").Subject("s").Attach("/no/existe.pdf")));
    }

    [Fact]
    public async Task UnreachableServerGivesATransientTransportError()
    {
        // The connection to port 1 fails, which must surface as a transient transport error for
        // the "send" operation.
        var service = LocalMail.Service(more: o => o.Smtp.Port = 1);

        var error = await Assert.ThrowsAsync<EmailTransportException>(() => service.SendTextAsync("a@calrirel.test", "s", "t"));

        Assert.True(error.IsTransient);
        Assert.Equal("send", error.Operation);
    }

    [Fact]
    public async Task ShortcutsSendOneMessagePerCallOrRecipient()
    {
        var service = LocalMail.Service();
        var individual = LocalMail.Tag("Individual");
        var text = LocalMail.Tag("Texto");

        // One message per recipient, each with only that address in To, as the delivered messages
        // show.
        var results = await service.SendIndividuallyAsync(["uno@calrirel.test", "dos@calrirel.test"], individual, "<p>Hola</p>");
        await service.SendTextAsync("tres@calrirel.test", text, "Solo texto");

        Assert.Equal(2, results.Count(r => r.IsSuccess));
        var delivered = await LocalMail.FindAsync(service, individual);
        // Newest first, so the second recipient's message comes before the first one's.
        Assert.Equal(["dos@calrirel.test", "uno@calrirel.test"], delivered.Select(m => Assert.Single(m.To).Address));
        var detail = await service.GetMessageAsync(Assert.Single(await LocalMail.FindAsync(service, text)).Id);
        // SendTextAsync produces no HTML part at all.
        Assert.Null(detail.HtmlBody);
        Assert.Equal("Solo texto", detail.TextBody?.Trim());
    }
}
