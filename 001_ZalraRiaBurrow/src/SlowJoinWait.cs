/*
 * Decides, one step at a time, how long to keep waiting for a joining client's answer, and builds
 * the messages shown when waiting ends. Advance extends the deadline only while a queued backlog
 * above 65536 bytes is shrinking, never past greeted plus 300 seconds. Each step reports the new
 * deadline and whether to keep holding, give up, or log the slow join once.
 */
using System;

namespace ZalraRia.Burrow
{
    public static class SlowJoinWait
    {
        public const float QuietSeconds = 60f, CeilingSeconds = 300f, FormerTimeoutSeconds = 20f;
        public const int BacklogBytes = 65536;
        public static Step Advance(float greeted, float deadline, float now, int queuedBytes, bool slowLogged)
        {
            // Passing -1 as the previous backlog means progress never counts as arrived, so this
            // overload never extends the deadline.
            return Advance(greeted, deadline, now, queuedBytes, slowLogged, -1);
        }
        public static Step Advance(float greeted, float deadline, float now, int queuedBytes, bool slowLogged, int previousQueuedBytes)
        {
            float ceiling = greeted + CeilingSeconds;
            // Example: greeted 0, deadline 20, now 15, previous 100000 bytes and current 80000
            // bytes give arrived true.
            bool arrived = now < deadline && now < ceiling && previousQueuedBytes > BacklogBytes && queuedBytes >= 0 && queuedBytes < previousQueuedBytes;
            // Continuing the example, next is min(300, max(20, 75)), which is 75; an existing
            // deadline later than now plus 60 is kept.
            float next = arrived ? Math.Min(ceiling, Math.Max(deadline, now + QuietSeconds)) : deadline;
            bool giveUp = now >= next || now >= ceiling;
            // Holding needs more than 65536 bytes still queued; in the example 80000 bytes hold
            // and giveUp is false because 15 is below 75. LogSlow needs arrival more than 20
            // seconds after greeting and no earlier log, so the example does not log.
            return new Step(next, queuedBytes > BacklogBytes && !giveUp, giveUp, arrived && !slowLogged && now - greeted > FormerTimeoutSeconds);
        }
        public static string[] NoAnswerLines(float seconds)
        {
            // Rounds to whole seconds with the invariant culture, so 59.6 shows as 60 in any
            // locale.
            string amount = seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            return new[] { "Your game did not answer this server's mod check in " + amount + " seconds (mods missing, or a very slow connection).", "Tu juego no respondió a la comprobación de mods de este servidor en " + amount + " segundos (faltan mods, o la conexión es muy lenta).", "Votre jeu n'a pas répondu à la vérification des mods de ce serveur en " + amount + " secondes (mods manquants, ou connexion très lente).", "Dein Spiel hat die Mod-Prüfung dieses Servers innerhalb von " + amount + " Sekunden nicht beantwortet (Mods fehlen, oder die Verbindung ist sehr langsam).", "Твоя игра не ответила на проверку модов этого сервера за " + amount + " с (моды отсутствуют или соединение очень медленное).", "你的游戏未在 " + amount + " 秒内回应此服务器的模组检查（缺少模组，或连接非常慢）。", "게임이 " + amount + "초 안에 이 서버의 모드 확인에 응답하지 않았습니다(모드가 없거나 연결이 매우 느립니다)." };
        }
        public static string ServerRuns(string title, string version)
        {
            // Joins title and version once and repeats the same sentence in seven languages,
            // separated by slashes.
            string pair = title + " " + version;
            return "This server runs " + pair + ". / Este servidor ejecuta " + pair + ". / Ce serveur utilise " + pair + ". / Dieser Server verwendet " + pair + ". / Этот сервер использует " + pair + ". / 此服务器运行 " + pair + "。 / 이 서버는 " + pair + "을(를) 실행합니다.";
        }
        public readonly struct Step
        {
            public Step(float deadline, bool holding, bool giveUp, bool logSlow)
            {
                Deadline = deadline;
                Holding = holding;
                GiveUp = giveUp;
                LogSlow = logSlow;
            }
            public float Deadline { get; }
            public bool Holding { get; }
            public bool GiveUp { get; }
            public bool LogSlow { get; }
        }
    }
}
