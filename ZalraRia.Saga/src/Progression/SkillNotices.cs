/*
 * Shows a notice for every skill in All mode, only saga skills in SagaSkills mode, otherwise none.
 */
using ZalraRia.Saga.Config;

namespace ZalraRia.Saga.Progression
{
    public static class SkillNotices
    {
        public static bool ShouldShow(SkillGainNotices mode, bool sagaSkill)
        {
            return mode == SkillGainNotices.All || (mode == SkillGainNotices.SagaSkills && sagaSkill);
        }
    }
}
