; Deviation blocks: arrow and variant definitions, rebinding, annotations, progress and moves.
(host:block "_NorsaVan_arrow_" '(0 0 0) (list '((0 . "LINE") (10 0 0 0) (11 2 0 0))))
(NORSAVAN_EnsureArrowDefinition "NORSAVAN_arrow")
(host:block "NORSAVAN_RIGHT_1" '(0 0 0)
  (list '((0 . "INSERT") (2 . "NORSAVAN_arrow") (10 0 0 0))
        '((0 . "LWPOLYLINE") (70 . 1) (10 2 -1) (10 8 -1) (10 8 1) (10 2 1))
        '((0 . "ATTDEF") (2 . "[T]") (1 . "0") (10 3 0.2 0) (40 . 1.0))
        '((0 . "ATTDEF") (2 . "[M]") (1 . "0") (10 3 -1.2 0) (40 . 1.0))))
; (new name, source name, layout): the left-hand variant of NORSAVAN_RIGHT_1
(NORSAVAN_EnsureDeviationBlockDefinition "NORSAVAN_LEFT_1" "NORSAVAN_RIGHT_1"
  "Arrow" '(0 0 0) 3.14159265358979 "Frame" -8 -1 -2 -1 -2 1 -8 1
  "Attribute" "[T]" '(-3 0.2 0) 8 "Attribute" "[M]" '(-3 -1.2 0) 14)
(setq M (entmakex '((0 . "INSERT") (2 . "NORSAVAN_RIGHT_1") (10 20 0 0) ("[T]" . "+5") ("[M]" . "12"))))
(setq A (entmakex '((0 . "INSERT") (2 . "NORSAVAN_RIGHT_1") (10 20 -4 0) ("[T]" . "+1") ("[M]" . "3"))))
(NORSAVAN_RebindDeviationBlock A "NORSAVAN_LEFT_1" 1 "[T]" "-1" 1)
(entget A)
(NORSAVAN_SetBlockAnnotations 0 1 "NORSAVAN_RIGHT_1" "NORSAVAN_LEFT_1")
(list (setq TOK (NORSAVAN_BlockProgress "Begin" 10)) (NORSAVAN_BlockProgress "Step" TOK 5) (NORSAVAN_BlockProgress "End" TOK))
; moving a linked pair with a leader from the anchor
(NORSAVAN_LinkDeviationBlocks M A '(15 0 0))
(NORSAVAN_MoveRead M)
(NORSAVAN_MoveBegin M)
(NORSAVAN_MovePreview '(30 5 0) "NORSAVAN_RIGHT_1" "NORSAVAN_LEFT_1" 1)
(NORSAVAN_MoveEnd 1)
(setq R (NORSAVAN_MoveRead M))
(entget M)
(entget (caddr R))
; a point callout linked to its origin
(setq ML (entmakex '((0 . "MULTILEADER") (304 . "P1") (12 50 10 0) (10 40 0 0) (40 . 2.5))))
(NORSAVAN_RegisterPointCallout ML '(35 0 0))
(NORSAVAN_MoveBegin ML)
(NORSAVAN_MovePreview '(55 15 0) "" "" 0)
(NORSAVAN_MoveEnd 1)
(entget ML '("NORSAVAN_PointCallout"))
; harmless mistakes and their codes
(NORSAVAN_EnsureArrowDefinition "arrow")
(NORSAVAN_MoveRead (entmakex '((0 . "LINE") (10 0 0 0) (11 1 0 0))))
(NORSAVAN_MoveEnd 1 1)
(NORSAVAN_SetBlockAnnotations 0)
