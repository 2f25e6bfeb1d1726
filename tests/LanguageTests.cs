// The POOL language core typed into the window's editor.
using System;
using System.Collections.Generic;
using Xunit;

public class LanguageTests
{
    /// <summary>Types code; returns its output lines and the editor's new error marks as "marked text: message".</summary>
    static string[] Type(string code, out List<string> marks)
    {
        // Marks already present are counted first, so only those added by this code are reported.
        int n0 = Pool.OnUi(() => Pool.Marks.Count);
        string errors;
        string output = Pool.Type(code, out errors);
        // The mark objects are read by reflection through their Start, Length and Message
        // properties. Each entry is the marked editor text plus the message after its first line,
        // for example ":lgNone: lgnone has no value.". A message without a line break is kept
        // whole, since IndexOf gives -1 and the substring starts at 0.
        marks = Pool.OnUi(() => {
            var list = Pool.Marks;
            string text = Pool.Editor.Text;
            var found = new List<string>();
            for (int i = n0; i < list.Count; i++) {
                object e = list[i];
                Func<string, object> get = n => e.GetType().GetProperty(n).GetValue(e);
                int start = (int)get("Start"), length = (int)get("Length");
                string msg = ((string)get("Message")).Replace("\r", "");
                found.Add(text.Substring(start, length) + ": " + msg.Substring(msg.IndexOf('\n') + 1));
            }
            return found;
        });
        // Carriage returns are dropped and trailing newlines trimmed before splitting, so no empty
        // last line appears. An empty output still gives one empty string.
        return output.Replace("\r", "").TrimEnd('\n').Split('\n');
    }

    [Fact]
    public void Variables()
    {
        List<string> marks;
        // lgA goes 5, 15, 5; lgB goes from 7 to 5; lgC is 12 doubled to 24 and copied into lgD.
        // lgScope's global lgG gets 1 + 2 = 3, while its locals lgL and lgM are gone afterwards.
        // The unset :lgNone is marked and prints nothing.
        var lines = Type(@"make ""lgA 5
name 7 ""lgB
let ""lgC :lgA + :lgB
""lgA += 10
""lgB -= 2
""lgC *= 2
""lgA /= 3
""lgD := thing ""lgC
to lgScope
localmake ""lgL 1
local ""lgM
make ""lgM 2
global ""lgG
make ""lgG :lgL + :lgM
end
lgScope
shared ""lgS
make ""lgS 4
print (list :lgA :lgB :lgC :lgD :lgG :lgS)
print (list name? ""lgL name? ""lgM namep ""lgG)
print :lgNone
print (list pi e true false)", out marks);
        Assert.Equal(new[] { "[5 5 24 24 3 4]", "[False False True]", "[3.14159265358979 2.71828182845905 True False]" }, lines);
        Assert.Equal(new[] { ":lgNone: lgnone has no value." }, marks);
    }

    [Fact]
    public void Procedures()
    {
        List<string> marks;
        // Optional inputs take their defaults, so [:b 10] gives [1 10], and the rest input gathers
        // any extras. lgStop 5 stops before printing. use runs lgInit, so its local lgMade is seen
        // by lgUser. The bare print lgSq lacks its input x, so the mark covers the line end.
        var lines = Type(@"to lgSq :x
output :x * :x
end
to lgFact :n
if :n < 2 [op 1]
op :n * lgFact :n - 1
end
to lgOpt :a [:b 10] [:r]
print (se :a :b :r)
end
to lgStop :n
if :n > 3 [stop]
print :n
end
to lgInit
localmake ""lgMade 42
end
to lgUser
use lgInit
op :lgMade
end
to lgOuter
to lgInner :z
op :z + 1
end
op lgInner 1
end
print lgSq 7
print lgFact 5
lgOpt 1
(lgOpt 1 2 3 4)
lgStop 2
lgStop 5
print (list (call func ""lgSq 6) (call $lgSq 3) func? func ""lgSq defined? ""lgSq defined? ""lgNope)
print lgUser
print lgOuter
print lgSq", out marks);
        Assert.Equal(new[] { "49", "120", "[1 10]", "[1 2 3 4]", "2", "[36 9 True True False]", "42", "2" }, lines);
        Assert.Equal(new[] { "\n: x: Unexpected end of the code." }, marks);
    }

    [Fact]
    public void Control()
    {
        List<string> marks;
        // for counts 10, 6, 2 in steps of -4. lgW climbs through while to 3, until to 5, do.while
        // to 7, do.until to 9 and forever to 11, so a single 11 is printed. if "x is only marked.
        var lines = Type(@"if 1 < 2 [print ""if]
ifelse 1 > 2 [print ""then] [print ""else]
repeat 3 [print repcount]
for [i 10 1 -4] [print :i]
foreach ""lgX [x y] [print :lgX]
make ""lgW 0
while :lgW < 3 [""lgW += 1]
until :lgW >= 5 [""lgW += 1]
do.while [""lgW += 1] :lgW < 7
do.until [""lgW += 1] :lgW > 8
forever [if :lgW > 10 [break] ""lgW += 1]
ignore sum 1 2
print :lgW
if ""x [print 1]
print (list and true false or true false xor true false not true (1 < 2 && 2 > 3) (false || true) !true)
print (list (2 <= 2) (3 >= 4) (1 <> 2) (""a = ""a) (1 > 0))", out marks);
        Assert.Equal(new[] { "if", "else", "1", "2", "3", "10", "6", "2", "x", "y", "11",
            "[False True True False False True False]", "[True False True True True]" }, lines);
        Assert.Equal(new[] { "\"x: A boolean value (true or false) was expected." }, marks);
    }

    [Fact]
    public void Numbers()
    {
        List<string> marks;
        // modulo follows the divisor's sign and remainder the dividend's: -7 and 3 give 2 and -1,
        // and -7.5 and 2 give 0.5 and -1.5. The plain trigonometric words take degrees, the rad
        // ones radians. rerandom 3 restarts the same sequence, so the second random 1000 equals
        // the first. sum "abc is marked and prints no line.
        var lines = Type(@"print (list sum 2 3 (sum 1 2 3) difference 10 4 product 3 4 (product 2 3 4) quotient 7 2)
print (list modulo 7 3 modulo -7 3 remainder -7 3 power 2 10 sqrt 16 exp 0 log 1 abs -5 int -3.7 round 3.5 sign -4)
print (list 2 ^ 3 7 % 3 2 + 3 * 4 (2 + 3) * 4 10 / 4)
print (list sin 30 cos 60 tan 45 asin 1 acos 0 atan 1)
print (list radsin 0 radcos 0 radtan 0 radasin 0 radacos 1 radatan 0)
print (list bitand 12 10 bitor 12 10 bitxor 12 10 bitnot 0 lshift 1 4)
print (list infp 1 / 0 nanp 0 / 0 neginfp -1 / 0 posinfp 1 / 0 validnump 1 / 0 validnump 5)
print sum ""abc 3
make ""lgM difference 0 7
print modulo :lgM 3
make ""lgF :lgM - 0.5
print (list modulo :lgF 2 remainder :lgF 2)
rerandom 3
make ""lgR random 1000
rerandom 3
print (list (:lgR = random 1000) random 1 (random 3 3) (runif 2 2) (rnorm 5 0) pick [7 7])", out marks);
        Assert.Equal(new[] { "[5 6 6 12 24 3.5]", "[1 2 -1 1024 4 1 0 5 -3 4 -1]", "[8 1 14 20 2.5]",
            "[0.5 0.5 1 90 90 45]", "[0 1 0 0 0 0]", "[8 14 6 -1 16]", "[True True True True False True]",
            "2", "[0.5 -1.5]", "[True 0 3 2 5 7]" }, lines);
        Assert.Equal(new[] { "\"abc: A number was expected." }, marks);
    }

    [Fact]
    public void WordsListsArrays()
    {
        List<string> marks;
        // item 2 of "hey is e, and bl "hello is hell. After setitem 2 and set 1, the array is {7 9
        // 3}. After push 1, push 2 and queue 3, pop gives 2 and dequeue gives 1, leaving [3].
        var lines = Type(@"print (list word ""ab ""cd (word ""a ""b ""c) toword 12 sentence [a b] ""c se ""x [y z] list [a] ""b)
print (list first [a b c] last ""xyz butfirst [a b c] bl ""hello fput ""z [a] lput ""z [a] count [a b c] item 2 ""hey)
make ""lgArr {1 2 3}
setitem 2 :lgArr 9
set 1 :lgArr 7
print (list :lgArr ref :lgArr 3 item 1 :lgArr newarray 2 (array 4 5) listtoarray [a b] arraytolist {c d})
make ""lgPl plist
setitem ""k :lgPl 4
make ""lgStk []
push :lgStk 1
push :lgStk 2
queue :lgStk 3
print (list item ""k :lgPl count :lgPl pop :lgStk dequeue :lgStk :lgStk)
print first []
print (list empty? [] empty? ""|| word? ""abc word? 12 word? [a] list? [a] number? ""12 bool? true array? {1} plist? :lgPl null? :lgNoSuch)", out marks);
        Assert.Equal(new[] { "[abcd abc 12 [a b c] [x y z] [[a] b]]", "[a z [b c] hell [z a] [a z] 3 e]",
            "[{7 9 3} 3 7 {0 0} {4 5} {a b} [c d]]", "[4 1 2 1 [3]]",
            "[True True True True False True True True True True True]" }, lines);
        Assert.Equal(new[] { "first []: The index 1 is out of range." }, marks);
    }

    [Fact]
    public void UnknownWordIsMarkedAlsoBeforeAnInfixOperator()
    {
        List<string> marks;
        // Every line naming lgNothing is marked and prints nothing, whether the word stands before
        // +, * or @ or alone; only print 5 runs.
        var lines = Type(@"print lgNothing + 1
make ""lgU lgNothing * 2
print lgNothing
print lgNothing @ this
print 5", out marks);
        Assert.Equal(new[] { "5" }, lines);
        Assert.Equal(new[] { "lgNothing: Undefined identifier.", "lgNothing: Undefined identifier.",
            "lgNothing: Undefined identifier.", "lgNothing: Do not know how to lgnothing." }, marks);
    }

    [Fact]
    public void WrongOrMissingInputIsMarkedAtItsToken()
    {
        List<string> marks;
        // Each faulty input is marked at its own token, both uses of the word in :lgT among them,
        // and print 6 still runs after the unfinished to lgBad.
        var lines = Type(@"print sqrt ""x
make ""lgT ""abc
print :lgT + 1
repeat :lgT [print 1]
print power 2
to lgBad
print ]
print 6", out marks);
        Assert.Equal(new[] { "6" }, lines);
        Assert.Equal(new[] { "\"x: A number was expected.", ":lgT: A number was expected.",
            ":lgT: A number was expected.", "\n: Unexpected end of the code.", "]: Unexpected closing bracket." }, marks);
    }

    [Fact]
    public void WordAndNullPredicates()
    {
        // word? is true for words and numbers, but false for lists and for true. Among these
        // inputs, null? is true only for an unset name, not for [] or 0.
        var lines = Pool.Lines(@"make ""lgN 12
make ""lgL [a]
print (list word? ""a word? 3 word? [a] word? :lgN word? :lgL word? true (word? [a] = false))
print (list null? :lgUnset null? :lgL null? [] null? 0 (null? :lgUnset = true))");
        Assert.Equal(new[] { "[True True False True False False True]", "[True False False False True]" }, lines);
    }
}
