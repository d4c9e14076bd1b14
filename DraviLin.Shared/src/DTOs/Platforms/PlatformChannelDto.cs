using System;
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Platforms
{
    /// <summary>
    /// 판매채널 카탈로그 항목(카탈로그·상태 공용 최소 표현).
    /// StoreFieldLabel/StoreFieldHint/AfterConnectNote는 생략 시 null.
    /// </summary>
    public sealed record PlatformChannelDto(
        string Channel,    // 채널 코드/스코프
        string Name,       // 화면 표시 이름(예: 네이버 스마트스토어)
        bool AdapterAvailable,     // 어댑터 등록됨?
        bool IsTestChannel,        // 테스트 채널
        string Note,               // 채널별 간단 노트
        IReadOnlyList<PlatformCredentialFieldDto> CredentialFields,  // 저장 필드
        IReadOnlyList<PlatformCapabilityDto> Capabilities,          // 능력 지표
        IReadOnlyList<string> SetupSteps,                            // 설정 단계 요약

        // ── 샌드박스 허용/권한 bool ──
        bool SupportsSandbox,      // 채널이 샌드박스/시뮬레이션 지원
        bool SandboxAllowed,       // 샌드박스(더미) 토글 권한
        bool Entitled,             // 채널 스코프 일반 연결/저장 권한
        string EntitlementMessage, // 권한 부족/안내 메시지

        // ── 저장 필드 라벨/힌트·연결 후 곧바로 이용 안내 ──
        string StoreFieldLabel = null,  // 스토어/매장 식별자 입력칸 라벨
        string StoreFieldHint = null,   // 입력칸 placeholder/힌트
        string AfterConnectNote = null  // 연결 후 곧바로 이용 안내
    );

    /// <summary>
    /// Wrapper for the channel catalog list; channels are carried in the order the producer
    /// supplies them, and the record adds no sorting, filtering or de-duplication. An empty list
    /// and a null list are distinct values here. Because it is a record over an interface-typed
    /// collection, equality compares the list reference, not its elements, so two responses with
    /// equal contents may still differ.
    /// </summary>
    public sealed record PlatformChannelListResponse(
        IReadOnlyList<PlatformChannelDto> Channels
    );

    /// <summary>외부 채널 매장 관리 기능 지원 현황 1건.</summary>
    public sealed record PlatformStoreFeatureDto(
        string Key,              // 기능 키
        string Name,             // 표시명(예: 영업오픈)
        bool Supported,          // 이 채널이 해당 동작을 지원하는가
        string Note,             // 미지원 사유 등 안내
        string LastState,        // 최근 상태
        string LastStateText,    // 최근 상태(표시 문자열)
        string LastResult,       // 최근 실행 결과
        DateTime? LastAtUtc      // 최근 실행 시각(UTC)
    );
}
