/*
 * Turns text keys into the player's language: T looks the key up in Table, asks CurrentIndex for
 * the language position on every call, falls back to the English entry, and fills in format
 * arguments. Because the setting and the game language are read on every call, a change takes
 * effect on the next text. A key missing from Table comes back as the key text itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Small local string layer.
    ///
    /// The language is the configured one, or with "Auto" the game's
    /// selected language. Per key an array is indexed by the position of
    /// the language in Order; a missing or empty entry falls back to the
    /// first (English) entry.
    /// </summary>
    internal static class Loc
    {
        /// <summary>Index order of all translation arrays; fourteen languages in total.</summary>
        internal static readonly string[] Order =
        {
            "English", "German", "French", "Spanish",
            "Portuguese", "Italian", "Russian", "Polish",
            "Turkish", "Dutch", "Swedish", "Chinese", "Japanese", "Korean"
        };

        /// <summary>Setting values offered in the dropdown.</summary>
        internal static readonly string[] Options = new[] { "Auto" }.Concat(Order).ToArray();

        /// <summary>
        /// Each array must follow Order position by position; an array shorter than Order, or an
        /// empty entry, shows English for the missing languages. The {0} and {1} placeholders are
        /// filled by T from its arguments.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table =
            new Dictionary<string, string[]>
        {
            ["down_say"] = new string[]
                { "*knocked out*", "*bewusstlos*", "*assommé*", "*inconsciente*", "*inconsciente*", "*privo di sensi*", "*без сознания*", "*nieprzytomny*", "*bayıldı*", "*bewusteloos*", "*medvetslös*", "*昏迷*", "*気絶*", "*기절*" },
            ["up_say"] = new string[]
                { "*recovers*", "*erholt sich*", "*se remet*", "*se recupera*", "*se recupera*", "*si riprende*", "*приходит в себя*", "*dochodzi do siebie*", "*kendine geliyor*", "*komt bij*", "*piggnar till*", "*恢复了*", "*回復した*", "*회복했다*" },
            ["star_up"] = new string[]
                { "Star gained! ({0}/{1})", "Stern aufgestiegen! ({0}/{1})", "Étoile gagnée ! ({0}/{1})", "¡Estrella obtenida! ({0}/{1})", "Estrela conquistada! ({0}/{1})", "Stella ottenuta! ({0}/{1})", "Получена звезда! ({0}/{1})", "Zdobyto gwiazdkę! ({0}/{1})", "Yıldız kazanıldı! ({0}/{1})", "Ster verdiend! ({0}/{1})", "Stjärna intjänad! ({0}/{1})", "获得星级！({0}/{1})", "スターを獲得！({0}/{1})", "별 획득! ({0}/{1})" },
            ["taming"] = new string[]
                { "Taming", "Zähmung", "Apprivoisement", "Domesticación", "Domesticação", "Addomesticamento", "Приручение", "Oswajanie", "Evcilleştirme", "Temmen", "Tämjning", "驯服", "テイム", "길들이기" },
            ["follows"] = new string[]
                { "Follows: {0}", "Folgt: {0}", "Suit : {0}", "Sigue a: {0}", "Segue: {0}", "Segue: {0}", "Следует за: {0}", "Idzie za: {0}", "Takip ediyor: {0}", "Volgt: {0}", "Följer: {0}", "跟随：{0}", "追従：{0}", "따라감: {0}" },
            ["paused"] = new string[]
                { "Paused - hungry, feed it!", "Pausiert - hungrig, bitte füttern!", "En pause - affamé, nourrissez-le !", "En pausa: ¡tiene hambre, aliméntalo!", "Pausado - com fome, alimente-o!", "In pausa - ha fame, dagli da mangiare!", "Пауза - голоден, покормите!", "Wstrzymano - głodny, nakarm go!", "Duraklatıldı - aç, besleyin!", "Gepauzeerd - hongerig, voer het!", "Pausad - hungrigt, mata det!", "已暂停——饥饿，请喂食！", "一時停止 - 空腹です。餌をやってください！", "일시 중지 - 배고픔, 먹이를 주세요!" },
            ["stars"] = new string[]
                { "Stars", "Sterne", "Étoiles", "Estrellas", "Estrelas", "Stelle", "Звёзды", "Gwiazdki", "Yıldızlar", "Sterren", "Stjärnor", "星级", "スター", "별" },
            ["knocked"] = new string[]
                { "Knocked out", "Bewusstlos", "Assommé", "Inconsciente", "Inconsciente", "Privo di sensi", "Без сознания", "Nieprzytomny", "Bayıldı", "Bewusteloos", "Medvetslös", "昏迷", "気絶", "기절" },
            ["first_aid"] = new string[]
                { "First aid", "Erste Hilfe", "Premiers soins", "Primeros auxilios", "Primeiros socorros", "Primo soccorso", "Первая помощь", "Pierwsza pomoc", "İlk yardım", "Eerste hulp", "Första hjälpen", "急救", "応急処置", "응급처치" },
            ["all_cmd"] = new string[]
                { "All follow / stay", "Alle folgen / bleiben", "Tous suivent / restent", "Todos siguen / se quedan", "Todos seguem / ficam", "Tutti seguono / restano", "Все следуют / стоят", "Wszyscy idą za / stoją", "Hepsi takip eder / bekler", "Allen volgen / blijven", "Alla följer / stannar", "全体跟随 / 停留", "全員追従 / 待機", "전체 따라가기 / 대기" },
            ["call_cmd"] = new string[]
                { "Call your tames", "Tames rufen", "Appeler vos apprivoisés", "Llamar a tus domesticados", "Chamar seus domesticados", "Richiama i tuoi addomesticati", "Позвать приручённых", "Przywołaj oswojone", "Evcil hayvanlarını çağır", "Roep je getemde dieren", "Kalla på dina tämjda djur", "召唤你的驯服动物", "テイム済みを呼ぶ", "길들인 동물 부르기" },
            ["follow_n"] = new string[]
                { "{0} tame(s) following you", "{0} Tame(s) folgen dir", "{0} apprivoisé(s) vous suivent", "{0} domesticado(s) te siguen", "{0} domesticado(s) estão te seguindo", "{0} addomesticato/i ti seguono", "Приручённых следует за вами: {0}", "Oswojone zwierzęta idą za tobą: {0}", "{0} evcil hayvan seni takip ediyor", "{0} getemde dier(en) volgen je", "{0} tämjda djur följer dig", "{0} 只驯服的动物正在跟随你", "{0}匹のテイム済みが付いてきます", "길들인 동물 {0}마리가 따라옵니다" },
            ["stay_n"] = new string[]
                { "{0} tame(s) staying", "{0} Tame(s) bleiben stehen", "{0} apprivoisé(s) restent sur place", "{0} domesticado(s) se quedan", "{0} domesticado(s) ficam parados", "{0} addomesticato/i restano fermi", "Приручённых остаётся на месте: {0}", "Oswojone zwierzęta zostają: {0}", "{0} evcil hayvan bekliyor", "{0} getemde dier(en) blijven staan", "{0} tämjda djur stannar", "{0} 只驯服的动物原地待命", "{0}匹のテイム済みが待機します", "길들인 동물 {0}마리가 대기합니다" },
            ["tame_follow"] = new string[]
                { "is following you", "folgt dir", "vous suit", "te sigue", "está te seguindo", "ti segue", "следует за вами", "idzie za tobą", "seni takip ediyor", "volgt je", "följer dig", "正在跟随你", "が付いてきます", "따라옵니다" },
            ["tame_stay"] = new string[]
                { "is staying", "bleibt stehen", "reste sur place", "se queda", "fica parado", "resta fermo", "остаётся на месте", "zostaje", "bekliyor", "blijft staan", "stannar", "原地待命", "が待機します", "대기합니다" },
            ["none"] = new string[]
                { "No tames in range", "Keine Tames in Reichweite", "Aucun apprivoisé à portée", "Ningún domesticado a su alcance", "Nenhum domesticado ao alcance", "Nessun addomesticato nelle vicinanze", "Нет приручённых поблизости", "Brak oswojonych w zasięgu", "Menzilde evcil hayvan yok", "Geen getemde dieren in de buurt", "Inga tämjda djur inom räckhåll", "范围内没有驯服的动物", "範囲内にテイム済みがいません", "범위 내에 길들인 동물이 없습니다" },
            ["none_following"] = new string[]
                { "No tames are following you", "Dir folgen keine Tames", "Aucun apprivoisé ne vous suit", "Ningún domesticado te sigue", "Nenhum domesticado está te seguindo", "Nessun addomesticato ti segue", "За вами не следует ни один приручённый", "Żadne oswojone zwierzę nie idzie za tobą", "Seni takip eden evcil hayvan yok", "Er volgen je geen getemde dieren", "Inga tämjda djur följer dig", "没有驯服的动物在跟随你", "付いてきているテイム済みがいません", "따라오는 길들인 동물이 없습니다" },
            ["close_on"] = new string[]
                { "{0} tame(s): come here!", "{0} Tame(s): hierher!", "{0} apprivoisé(s) : ici !", "{0} domesticado(s): ¡aquí!", "{0} domesticado(s): aqui!", "{0} addomesticato/i: qui!", "Приручённых: {0} - ко мне!", "Oswojone ({0}): do mnie!", "{0} evcil hayvan: buraya!", "{0} getemde dier(en): hier!", "{0} tämjda djur: hit!", "{0} 只驯服的动物：过来！", "{0}匹のテイム済み：こっちだ！", "길들인 동물 {0}마리: 이리 와!" },
        };

        /// <summary>
        /// Current translation index on the client. An explicit language
        /// selection wins over the game's selected language; unknown
        /// languages fall back to English.
        /// </summary>
        private static int CurrentIndex()
        {
            // Without the config entry English is used; any value other than "Auto" is taken as an
            // explicit language.
            string choice = Cfg.Language != null ? Cfg.Language.Value : "English";
            if (choice != "Auto")
            {
                // A configured name not found in Order falls back to index 0, English.
                int idx = System.Array.IndexOf(Order, choice);
                return idx >= 0 ? idx : 0;
            }

            try
            {
                // Without a game localization instance the game language is taken to be English.
                string sel = Localization.instance != null
                    ? Localization.instance.GetSelectedLanguage() : "English";
                // Any selected language name that starts with Portuguese or Chinese is mapped to
                // the single entry for that language.
                if (sel.StartsWith("Portuguese")) sel = "Portuguese";
                if (sel.StartsWith("Chinese")) sel = "Chinese";
                int idx = System.Array.IndexOf(Order, sel);
                return idx >= 0 ? idx : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Translates a key; optional string.Format arguments.</summary>
        internal static string T(string key, params object[] args)
        {
            // A key missing from Table passes through as the text to format.
            string text = key;
            string[] trans;
            if (Table.TryGetValue(key, out trans))
            {
                int i = CurrentIndex();
                // An index past the array's end or an empty entry falls back to the first, English
                // entry.
                text = (i < trans.Length && !string.IsNullOrEmpty(trans[i]))
                    ? trans[i] : trans[0];
            }

            try
            {
                // Without arguments the text is returned as is, so braces in it are never
                // interpreted.
                return args != null && args.Length > 0
                    ? string.Format(text, args) : text;
            }
            catch
            {
                // If formatting throws, for example when a placeholder has no matching argument,
                // the unformatted text is returned.
                return text;
            }
        }
    }
}
