/*
 * Tests the pure functions of Model with no window and no server: split checks in the equal,
 * shares, percent and exact modes, amount parsing, the JSON body built for an expense, and the
 * parsers' refusal of any reply whose format is not the number 1. Each case builds its input by
 * hand and checks either an exact value or the SplitProblem type returned.
 */
using System.Text.Json.Nodes;
using ZaldaDex.Expenses.Data;

namespace ZaldaDex.Expenses.Tests;

public class ModelTests
{
    /// <summary>
    /// Numbers the values from 1 in argument order, standing for member ids: Values("2", "1,5")
    /// gives {1: "2", 2: "1,5"}.
    /// </summary>
    static Dictionary<int, string> Values(params string[] values) => values.Select((v, i) => (i + 1, v)).ToDictionary();

    [Fact]
    public void CheckSplitAcceptsAWholeSplitInEachMode()
    {
        // In equal mode the values are not read, so blank entries pass; a comma works as the
        // decimal point in shares; 33.33 + 66.67 makes 100 percent; 7.50 + 2.5 + 0 makes the
        // amount 10, with a zero entry allowed.
        Assert.Null(Model.CheckSplit("equal", 10, Values("", "")));
        Assert.Null(Model.CheckSplit("shares", 10, Values("2", "1,5")));
        Assert.Null(Model.CheckSplit("percent", 10, Values("33.33", "66.67")));
        Assert.Null(Model.CheckSplit("exact", 10, Values("7.50", "2,5", "0")));
    }

    [Fact]
    public void CheckSplitSaysWhatIsWrong()
    {
        // No members at all is NoOne; unreadable text, all-zero shares and a third decimal are
        // Missing, ahead of any sum check.
        Assert.IsType<SplitProblem.NoOne>(Model.CheckSplit("equal", 10, Values()));
        Assert.IsType<SplitProblem.Missing>(Model.CheckSplit("shares", 10, Values("1", "x")));
        Assert.IsType<SplitProblem.Missing>(Model.CheckSplit("shares", 10, Values("0", "0")));
        Assert.IsType<SplitProblem.Missing>(Model.CheckSplit("exact", 10, Values("5", "5.001")));
        // 5 + 4.99 = 9.99 against an amount of 10 gives AmountSum carrying that sum, compared to
        // six decimal places; 50 + 40 gives PercentSum with 90.
        Assert.Equal(9.99, Assert.IsType<SplitProblem.AmountSum>(Model.CheckSplit("exact", 10, Values("5", "4.99"))).Sum, 6);
        Assert.Equal(90, Assert.IsType<SplitProblem.PercentSum>(Model.CheckSplit("percent", 10, Values("50", "40"))).Sum, 6);
    }

    [Fact]
    public void ParseAmountTakesUpToSevenDigitsAndTwoDecimals()
    {
        // Spaces are dropped and a comma reads as the decimal point; three decimals, zero, eight
        // digits, a sign, letters and empty text all give null.
        Assert.Equal(1234.5, Model.ParseAmount(" 1 234,5 "));
        Assert.Equal(0.01, Model.ParseAmount("0.01"));
        Assert.All(new[] { "12.345", "0", "12345678", "-3", "abc", "" }, t => Assert.Null(Model.ParseAmount(t)));
    }

    [Fact]
    public void ExpenseBodyCarriesTheEntriesInMemberOrder()
    {
        // The title is trimmed, entries come out sorted by member id (3 was given before 1), each
        // has the value 1 in equal mode whatever its text, and a blank note becomes null.
        var equal = Model.ExpenseBody(" Taxi ", 12.5, 2, "equal", new Dictionary<int, string> { [3] = "x", [1] = "" }, "transport", "2026-01-02", "  ");
        Assert.Equal("""{"title":"Taxi","amount":12.5,"paidBy":2,"splitMode":"equal","entries":[{"memberId":1,"value":1},{"memberId":3,"value":1}],"category":"transport","spentOn":"2026-01-02","note":null}""",
            equal.ToJsonString());
        var percent = Model.ExpenseBody("Hotel", 100, 1, "percent", new Dictionary<int, string> { [1] = " 60,5 ", [2] = "39.5" }, "rent", "2026-01-02", " paid ");
        // Outside equal mode the values stay strings, trimmed and with the comma turned into a
        // point.
        Assert.Equal("""[{"memberId":1,"value":"60.5"},{"memberId":2,"value":"39.5"}]""", percent["entries"]!.ToJsonString());
        Assert.Equal("paid", (string?)percent["note"]);
    }

    [Fact]
    public void ParsersReadFormatOneAndRefuseAnyOther()
    {
        // The summary carries no kind or currency, and the test expects "other" and "EUR" in their
        // place.
        var groups = JsonNode.Parse("""{"format":1,"groups":[{"id":3,"name":"Rome","members":2,"expenses":1,"total":12.5,"myBalance":-6.25}]}""")!;
        Assert.Equal(new GroupSummary(3, "Rome", "other", "EUR", 2, 1, 12.5, -6.25), Assert.Single(Model.ParseGroups(groups)!));
        groups["format"] = 2;
        Assert.Null(Model.ParseGroups(groups));
        Assert.Null(Model.ParseGroupData(JsonNode.Parse("""{"format":1,"group":{"id":1}}""")!));
        Assert.Null(Model.ParseExpenseDetail(JsonNode.Parse("""{"format":1}""")!));
        Assert.Null(Model.ParseActivity(JsonNode.Parse("""{"activity":[]}""")!));
        // A format given as the string "1" is refused like a missing one.
        Assert.Null(Model.ParseStats(JsonNode.Parse("""{"format":"1","total":5}""")!));
    }
}
