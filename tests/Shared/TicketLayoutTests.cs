/*
 * Checks the ticket composer by turning sample orders for a paper kind into a layout of draw
 * operations and inspecting those operations. Also checks that a template picks the layout mode,
 * that text wrapping stays inside its band, and how the delivery payment block is built. All
 * composition uses shared options: a fixed clock and a VAT callback.
 */
using System.Text.Json.Nodes;
using DraviLin.Shared.Printing.Tickets;

namespace DraviLin.Tests.Shared;

public sealed class TicketLayoutTests
{
    private static readonly DateTimeOffset Now = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The callback ignores totals and lines and returns one VAT line with 10 and the VAT amount it
    /// is given.
    /// </summary>
    private static readonly TicketComposeOptionsV1 Options = new(false, Now,
        (total, discount, vat, final, lines) => [new TicketVatLineV1(10m, vat)]);

    private static TicketLayoutV1 ComposeSample(TicketSamplePaperV1 paper, int paperWidth)
    {
        // The paper width reaches the composer through the PaperWidth template member.
        var (kind, payload) = TicketSampleOrdersV1.Create(paper, new JsonObject { ["PaperWidth"] = paperWidth },
            new TicketSampleTaxV1(10m, 50.91m, 560m), Now);
        return TicketComposerV1.Compose(kind, payload, Options);
    }

    private static IEnumerable<TicketDrawOpV1> Texts(TicketLayoutV1 layout) =>
        layout.Ops.Where(op => op.Kind == TicketDrawOpKindV1.Text);

    [Fact]
    public void AdisyonIsLaidOutOnThePaperWithTableBandItemsAndTotal()
    {
        var layout = ComposeSample(TicketSamplePaperV1.Adisyon, 80);

        // 80 mm paper gives 576 dots, that is 7.2 dots per mm.
        Assert.Equal(("ticket-standard-1", 80, 576), (layout.ComposerVersion, layout.PaperWidthMm, layout.WidthDots));
        Assert.Contains(Texts(layout), op => op.Line == TicketLineKindV1.TableBand && op.Text.Contains("7"));
        Assert.Contains(Texts(layout), op => op.Line == TicketLineKindV1.MenuHeader && op.Text.Contains("CHEESEBURGER MENÜ"));
        Assert.Contains(Texts(layout), op => op.Line == TicketLineKindV1.TotalRow);
        // No draw operation's right edge may pass the paper width.
        Assert.All(layout.Ops, op => Assert.InRange(op.X + op.Width, 0, layout.WidthDots));
        Assert.True(layout.HeightDots >= 440);
    }

    [Fact]
    public void KitchenCancellationStrikesItsItems()
    {
        var layout = ComposeSample(TicketSamplePaperV1.Cancel, 80);

        Assert.Contains(layout.Ops, op => op.Kind == TicketDrawOpKindV1.Strike && op.Line == TicketLineKindV1.StruckProduct);
        Assert.DoesNotContain(layout.Ops, op => op.Line == TicketLineKindV1.TotalRow);
    }

    [Fact]
    public void UnreadableItemsAreRefused()
    {
        var (kind, payload) = TicketSampleOrdersV1.Create(TicketSamplePaperV1.Kitchen, [], new TicketSampleTaxV1(10m, 0m, 0m), Now);
        // Items are replaced with bare numbers, which the composer reports as payload_unreadable.
        payload["items"] = new JsonArray(1, 2);

        var error = Assert.Throws<TicketCompositionException>(() => TicketComposerV1.Compose(kind, payload, Options));
        Assert.Equal("payload_unreadable", error.Reason);
    }

    [Fact]
    public void TemplateChoosesTheLayoutAndAnythingElseKeepsTheDefault()
    {
        // " Legacy " is trimmed and matched, "standard" matches in lower case, and an unknown
        // value such as "wide" keeps the default passed in.
        Assert.Equal(TicketLayoutModeV1.Legacy,
            TicketComposerV1.ResolveLayout(new JsonObject { ["TicketLayout"] = " Legacy " }, TicketLayoutModeV1.Standard));
        Assert.Equal(TicketLayoutModeV1.Standard,
            TicketComposerV1.ResolveLayout(new JsonObject { ["TicketLayout"] = "standard" }, TicketLayoutModeV1.Legacy));
        Assert.Equal(TicketLayoutModeV1.Legacy,
            TicketComposerV1.ResolveLayout(new JsonObject { ["TicketLayout"] = "wide" }, TicketLayoutModeV1.Legacy));
    }

    [Fact]
    public void WrapKeepsEveryLineInsideTheBand()
    {
        const string text = "Tavuk Döner Ekmek, az soğanlı, acısız, bol domatesli ve turşusuz";

        var lines = TicketLayoutEngineV1.Wrap(text, 24, false, 200);

        Assert.True(lines.Count > 1);
        Assert.All(lines, line => Assert.True(TicketLayoutEngineV1.Fits(line, 24, false, 200)));
        // Removing spaces from both sides shows that wrapping breaks only at spaces and drops no
        // other characters.
        Assert.Equal(text.Replace(" ", ""), string.Concat(lines).Replace(" ", ""));
    }

    [Fact]
    public void OwnDeliveryPaidOnlineInCapitalsPrintsNoCollectLine()
    {
        // Upper-case "ONLINE" still gives the online payment label and no settle entry.
        var block = TicketDeliveryBlockV1.Build(new TicketDeliveryFactsV1
        {
            OrderType = "Delivery", OwnPaymentMethod = "ONLINE", AmountDue = 120m,
        });

        Assert.Equal("Online ödeme", (string?)block!["payment"]);
        Assert.Null(block["settle"]);
    }
}
