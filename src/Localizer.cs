/*
 * Holds a fixed table from text keys to pairs of texts and looks texts up in it, choosing the
 * first or second text of each pair by the static Variant field. Translate is the base lookup. The
 * formatting overload, TranslateMatched and TranslateAlias all go through it, and the last two
 * first pick one of a few fixed keys from their input. Variant is shared mutable state read on
 * every call, so setting it changes the result of all later lookups. All keys and texts come from
 * Strings methods that run once, when the class is first used.
 */
using System;
using a;
using System.Collections.Generic;
using System.Linq;

namespace App.Licensing
{
    /// <summary>
    /// Internal localization mapping service.
    /// Maps text keys to their texts in each supported language variant.
    /// </summary>
    internal static class Localizer
    {
        /// <summary>
        /// Gets the current language variant (Primary selects the first text of each entry).
        /// </summary>
        public static SlotKind Variant = SlotKind.Primary;

        /// <summary>
        /// Built once by the type initializer. Each value is a pair that Translate reads as Item1
        /// or Item2. The entries use index initializers, which call the indexer setter. If two key
        /// calls return the same string, the later entry silently replaces the earlier one instead
        /// of throwing. A null key would throw inside the type initializer and leave every member
        /// of the class unusable. Some keys share one pair, and some pairs hold the same text
        /// twice, so both variants give the same result for those keys.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> Translations = new Dictionary<string, (string, string)>
        {
            // The entries keyed by acx, acy, acz and ade through adh back TranslateMatched and
            // TranslateAlias. Without them, those methods would fall back to returning the key
            // itself.
            [Strings.adi()] = new(Strings.adj(), Strings.adk()),
            [Strings.adl()] = new(Strings.adm(), Strings.adn()),
            [Strings.ado()] = new(Strings.adp(), Strings.adq()),
            [Strings.adr()] = new(Strings.ads(), Strings.adt()),
            [Strings.adu()] = new(Strings.adv(), Strings.adw()),
            [Strings.adx()] = new(Strings.ady(), Strings.adz()),
            [Strings.aea()] = new(Strings.aeb(), Strings.aec()),
            [Strings.aed()] = new(Strings.aee(), Strings.aef()),
            [Strings.aeg()] = new(Strings.aeh(), Strings.aeh()),
            [Strings.aei()] = new(Strings.aej(), Strings.aek()),
            [Strings.ael()] = new(Strings.aem(), Strings.aen()),
            [Strings.aeo()] = new(Strings.aep(), Strings.aeq()),
            [Strings.aer()] = new(Strings.aes(), Strings.aes()),
            [Strings.aet()] = new(Strings.aeu(), Strings.aev()),
            [Strings.aew()] = new(Strings.aex(), Strings.aey()),
            [Strings.aez()] = new(Strings.afa(), Strings.afb()),
            [Strings.afc()] = new(Strings.afd(), Strings.afd()),
            [Strings.afe()] = new(Strings.aff(), Strings.afg()),
            [Strings.afh()] = new(Strings.afi(), Strings.afi()),
            [Strings.afj()] = new(Strings.afk(), Strings.afl()),
            [Strings.afm()] = new(Strings.afn(), Strings.afn()),
            [Strings.afo()] = new(Strings.afp(), Strings.afp()),
            [Strings.afq()] = new(Strings.afr(), Strings.afs()),
            [Strings.aft()] = new(Strings.afu(), Strings.afu()),
            [Strings.afv()] = new(Strings.afw(), Strings.afx()),
            [Strings.afy()] = new(Strings.afz(), Strings.aga()),
            [Strings.agb()] = new(Strings.agc(), Strings.agc()),
            [Strings.agd()] = new(Strings.agc(), Strings.agc()),
            [Strings.age()] = new(Strings.agf(), Strings.agg()),
            [Strings.agh()] = new(Strings.agi(), Strings.agj()),
            [Strings.agk()] = new(Strings.agl(), Strings.agm()),
            [Strings.agn()] = new(Strings.ago(), Strings.agp()),
            [Strings.agq()] = new(Strings.agr(), Strings.ags()),
            [Strings.agt()] = new(Strings.agu(), Strings.agv()),
            [Strings.agw()] = new(Strings.agx(), Strings.agy()),
            [Strings.agz()] = new(Strings.aha(), Strings.ahb()),
            [Strings.ahc()] = new(Strings.ahd(), Strings.ahe()),
            [Strings.ahf()] = new(Strings.ahg(), Strings.ahh()),
            [Strings.ahi()] = new(Strings.ahj(), Strings.ahk()),
            [Strings.ahl()] = new(Strings.ahm(), Strings.ahn()),
            [Strings.aho()] = new(Strings.ahp(), Strings.ahq()),
            [Strings.ahr()] = new(Strings.ahs(), Strings.aht()),
            [Strings.ahu()] = new(Strings.ahv(), Strings.ahw()),
            [Strings.ahx()] = new(Strings.ahy(), Strings.ahz()),
            [Strings.aia()] = new(Strings.aib(), Strings.aic()),
            [Strings.aid()] = new(Strings.aie(), Strings.aif()),
            [Strings.aig()] = new(Strings.aih(), Strings.aii()),
            [Strings.aij()] = new(Strings.aik(), Strings.ail()),
            [Strings.acx()] = new(Strings.acd(), Strings.acd()),
            [Strings.acy()] = new(Strings.acf(), Strings.aim()),
            [Strings.acz()] = new(Strings.acg(), Strings.ain()),
            [Strings.ade()] = new(Strings.aio(), Strings.aio()),
            [Strings.adf()] = new(Strings.aip(), Strings.aip()),
            [Strings.adg()] = new(Strings.aiq(), Strings.air()),
            [Strings.adh()] = new(Strings.acq(), Strings.acq()),
            [Strings.zj()] = new(Strings.ais(), Strings.ait()),
            [Strings.zp()] = new(Strings.aiu(), Strings.aiv()),
            [Strings.zq()] = new(Strings.aiw(), Strings.aix()),
            [Strings.zr()] = new(Strings.aiy(), Strings.aiy()),
            [Strings.zt()] = new(Strings.aiz(), Strings.aja()),
            [Strings.ajb()] = new(Strings.ajc(), Strings.ajd()),
            [Strings.aje()] = new(Strings.ajc(), Strings.ajd()),
            [Strings.ajf()] = new(Strings.ajg(), Strings.ajh()),
            [Strings.aji()] = new(Strings.ajj(), Strings.ajk()),
            [Strings.ajl()] = new(Strings.ajm(), Strings.ajn()),
            [Strings.ajo()] = new(Strings.ajp(), Strings.ajq()),
            [Strings.ajr()] = new(Strings.ajs(), Strings.ajt()),
            [Strings.aju()] = new(Strings.ajv(), Strings.ajv()),
            [Strings.aar()] = new(Strings.ajw(), Strings.ajx()),
            [Strings.ajy()] = new(Strings.ajz(), Strings.aka()),
            [Strings.akb()] = new(Strings.akc(), Strings.akd()),
            [Strings.ake()] = new(Strings.akf(), Strings.akf()),
            [Strings.abd()] = new(Strings.akg(), Strings.akh()),
            [Strings.aki()] = new(Strings.akj(), Strings.akk()),
            [Strings.zs()] = new(Strings.akl(), Strings.akl()),
            [Strings.abb()] = new(Strings.akm(), Strings.akl()),
            [Strings.akn()] = new(Strings.ako(), Strings.akp()),
            [Strings.abg()] = new(Strings.akq(), Strings.akr()),
            [Strings.aks()] = new(Strings.akq(), Strings.akr()),
            [Strings.akt()] = new(Strings.aku(), Strings.akv()),
            [Strings.akw()] = new(Strings.akx(), Strings.aky()),
            [Strings.akz()] = new(Strings.ala(), Strings.alb()),
            [Strings.abf()] = new(Strings.alc(), Strings.ald()),
            [Strings.ale()] = new(Strings.alf(), Strings.alg()),
            [Strings.aaa()] = new(Strings.alh(), Strings.ali()),
            [Strings.aab()] = new(Strings.alj(), Strings.alk()),
            [Strings.all()] = new(Strings.alm(), Strings.aln()),
            [Strings.aan()] = new(Strings.alo(), Strings.alp()),
            [Strings.aao()] = new(Strings.alo(), Strings.alp()),
            [Strings.aap()] = new(Strings.alq(), Strings.alr()),
            [Strings.als()] = new(Strings.aaj(), Strings.alt()),
            [Strings.alu()] = new(Strings.aak(), Strings.alv()),
            [Strings.alw()] = new(Strings.aal(), Strings.alx()),
            [Strings.aly()] = new(Strings.aam(), Strings.alz()),
            [Strings.aaq()] = new(Strings.ama(), Strings.amb()),
            [Strings.aas()] = new(Strings.amc(), Strings.amd()),
            [Strings.ame()] = new(Strings.amf(), Strings.amg()),
            [Strings.amh()] = new(Strings.ami(), Strings.amj()),
            [Strings.amk()] = new(Strings.aml(), Strings.amm()),
            [Strings.amn()] = new(Strings.amo(), Strings.amp()),
            [Strings.amq()] = new(Strings.amr(), Strings.ams()),
            [Strings.amt()] = new(Strings.amu(), Strings.amv()),
            [Strings.amw()] = new(Strings.amx(), Strings.amy()),
            [Strings.amz()] = new(Strings.ana(), Strings.anb()),
            [Strings.anc()] = new(Strings.ane(), Strings.anf()),
            [Strings.ang()] = new(Strings.anh(), Strings.ani()),
            [Strings.anj()] = new(Strings.ank(), Strings.anl()),
            [Strings.anm()] = new(Strings.ann(), Strings.ann()),
            [Strings.abh()] = new(Strings.ann(), Strings.ann()),
            [Strings.abi()] = new(Strings.ano(), Strings.anp()),
            [Strings.abj()] = new(Strings.anq(), Strings.anr()),
            [Strings.abk()] = new(Strings.ans(), Strings.ant()),
            [Strings.abl()] = new(Strings.anu(), Strings.anv()),
            [Strings.abm()] = new(Strings.anw(), Strings.anx()),
            [Strings.abn()] = new(Strings.any(), Strings.anz()),
            [Strings.abo()] = new(Strings.aoa(), Strings.aob()),
            [Strings.abp()] = new(Strings.aoc(), Strings.aod()),
            [Strings.abq()] = new(Strings.aoe(), Strings.aof()),
            [Strings.aog()] = new(Strings.ane(), Strings.anf()),
            [Strings.aoh()] = new(Strings.aoi(), Strings.aoj()),
            [Strings.aok()] = new(Strings.aol(), Strings.aom()),
            [Strings.aon()] = new(Strings.aoo(), Strings.aop()),
        };

        /// <summary>
        /// Translates a text key to the current language; unknown keys are returned unchanged.
        /// </summary>
        public static string Translate(string key)
        {
            // Variant is read once per call, and any value other than Primary selects the second
            // text, so a new SlotKind member would also read Item2. A null key makes TryGetValue
            // throw ArgumentNullException instead of falling through to the return below.
            if (Translations.TryGetValue(key, out var texts))
                return Variant == SlotKind.Primary ? texts.Item1 : texts.Item2;
            // A missing entry shows the key text instead of failing. Callers cannot tell a miss
            // from an entry whose text equals its key.
            return key;
        }

        /// <summary>
        /// Translates a text key to the current language with formatting.
        /// </summary>
        public static string Translate(string key, params object[] args)
        {
            // The translated text serves as the format string, and on a miss the key itself does.
            // A placeholder whose index is at or past args.Length throws FormatException, and
            // literal braces in a text must be doubled. For example, a text reading "{0} of {1}"
            // with args 3 and 5 gives "3 of 5".
            return string.Format(Translate(key), args);
        }

        /// <summary>
        /// Picks a translated status text by matching known fragments of a message.
        /// </summary>
        public static string TranslateMatched(string message)
        {
            // The checks run in order and the first match wins, so a message holding both
            // fragments gets the acx text. Contains is ordinal and case-sensitive, and a null
            // message throws NullReferenceException. In the table the acx pair starts with acd, so
            // under Primary a match returns that same fragment text.
            if (message.Contains(Strings.acd()))
                return Translate(Strings.acx());
            // The acy pair likewise starts with acf, the fragment tested here, and its second text
            // is aim.
            if (message.Contains(Strings.acf()))
                return Translate(Strings.acy());
            // Every other message falls back to the acz text. Since all three keys are in the
            // table, the result is always one of its texts and never the key.
            return Translate(Strings.acz());
        }

        /// <summary>
        /// Translates one of the known level texts, or returns null when none matches.
        /// </summary>
        public static string? TranslateAlias(string text)
        {
            // String == is ordinal equality with no trimming or case folding, so only exact texts
            // match. The inputs ada, adb, adc and acq map to the keys ade, adf, adg and adh. The
            // adh pair holds acq in both slots, so an input equal to acq comes back unchanged in
            // either variant. Any other text yields null, which callers must handle.
            return text == Strings.ada()
                ? Translate(Strings.ade())
                : text == Strings.adb()
                    ? Translate(Strings.adf())
                    : text == Strings.adc()
                        ? Translate(Strings.adg())
                        : text == Strings.acq() ? Translate(Strings.adh()) : null;
        }
    }
}
