/*
 * Fills the journal SkillPage for two magic skills: each sets the page's About text, then adds
 * lines through WeaponLines and StaffLines, with all text coming from SagaText keys.
 */
using Saga.Core.Ui.Journal;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

public static class MagicPages
{
    public static void ElementalMagic(SkillPage page)
    {
        page.About = SagaText.Text("gs_c246a3b2e1deeea2");

        WeaponLines.Damage(page, SagaText.Text("gs_c0501d4dfb217156"));
        WeaponLines.Cost(page, SagaText.Text("gs_813474e323f15d8a"), SagaText.Text("gs_4c7bd1bafdbd4e24"));
        StaffLines.Write(page);
    }

    public static void BloodMagic(SkillPage page)
    {
        page.About = SagaText.Text("gs_ae3c5cc718835b53");

        WeaponLines.Cost(page, SagaText.Text("gs_cd92d4c6c888064c"), SagaText.Text("gs_f51ef8fe7cdf61ad"));

        // The fixed three-part line is added only when StaffLines.Write returns false.
        // ElementalMagic ignores that result and adds no such line.
        if (!StaffLines.Write(page))
            page.Line(SagaText.Text("gs_4d0e8c02e2fe3511"), SagaText.Text("gs_1bd372c9bbecd7dc"), SagaText.Text("gs_5f54a7896102aac8"));
    }
}
