/*
 * Turns a missing reservation into an answer: only an open ledger with nothing recorded gives
 * Rejected. Every other case, unavailability included, is Unknown, and State maps the answer to
 * the matching reservation state.
 */
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Burrow
{
    public static class ReservationAnswers
    {
        public enum Answer { Rejected, Unknown }
        public static Answer NotQueued(bool ledgerOpen, bool recorded) { return ledgerOpen && !recorded ? Answer.Rejected : Answer.Unknown; }
        public static Answer Unavailable() { return Answer.Unknown; }
        public static AsyncReservationState State(Answer answer) { return answer == Answer.Rejected ? AsyncReservationState.Rejected : AsyncReservationState.Unknown; }
    }
}
