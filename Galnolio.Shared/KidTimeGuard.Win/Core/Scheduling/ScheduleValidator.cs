/*
 * Checks schedule rules and returns the first problem as a user-facing message, or null when all
 * pass; the two entry points differ only in the rule-count cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KidTimeGuard.Win.Models;
namespace KidTimeGuard.Win.Core.Scheduling;
public static class ScheduleValidator
{
    public static string? Validate(IEnumerable<ScheduleRule>? rules) => Validate(rules, 32);

    /// <summary>
    /// Compiled lists may hold 64 rules instead of 32.
    /// </summary>
    internal static string? ValidateCompiled(IEnumerable<ScheduleRule>? rules) => Validate(rules, 64);

    /// <summary>
    /// Order matters because only the first failure is reported: null list, then count, then per
    /// rule null, id, name, days, mode, time parsing, and equal start and end.
    /// </summary>
    private static string? Validate(IEnumerable<ScheduleRule>? rules, int maximum)
    { if (rules is null) return "일정 목록을 읽을 수 없습니다."; var list=rules.ToArray(); if(list.Length>maximum) return $"일정은 최대 {maximum}개까지 등록할 수 있습니다."; var ids=new HashSet<Guid>(); foreach(var rule in list){ if(rule is null) return "비어 있는 일정이 있습니다."; if(rule.Id==Guid.Empty||!ids.Add(rule.Id)) return "일정 식별자가 비어 있거나 중복되었습니다."; if (string.IsNullOrWhiteSpace(rule.Name)||rule.Name.Length>60) return "일정 이름을 1~60자로 입력해 주세요."; if (rule.Days==ScheduleDays.None|| (rule.Days & ~ScheduleDays.EveryDay)!=0) return "적용할 요일을 하나 이상 선택해 주세요."; if(!Enum.IsDefined(rule.Mode)) return "화이트리스트 또는 블랙리스트를 선택해 주세요."; if(!ScheduleRule.TryTime(rule.StartTime,out var start)||!ScheduleRule.TryTime(rule.EndTime,out var end)) return "시작·종료 시각의 숫자 네 자리를 모두 채워 주세요. 범위: 00:00~23:59 · 예: 2130 → 21:30"; if(start==end) return "시작과 종료 시각은 달라야 합니다. 종료가 더 이르면 다음날 종료로 계산합니다.";} return null;
    }
}
