/*
 * Builds the fixed Korean open-failure notice, then appends MaintenanceError's description of the
 * exception.
 */
using Bralazo.Runtime;

namespace KidTimeGuard.Win.UI;

internal static class MaintenancePresentation {
    internal static string FailureMessage(Exception error) =>
        "앱을 열지 못했습니다. 시작 메뉴의 Windows Galnolio 유지 관리에서 서비스 상태를 확인하거나 설치·업데이트·복구를 진행해 주세요.\n\n" +
        MaintenanceError.Describe(error);
}
