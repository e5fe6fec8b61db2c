-- Stands in for the company database's content: one debtor for each branch of DebtorHandler.AdjustDebtors.
INSERT INTO debtor VALUES
    ('1001', 'Jensen Byg ApS', 'bogholderi@jensenbyg.example', 2000), -- overdue by more than 500
    ('1002', 'Hansen El A/S', 'faktura@hansenel.example', 500),      -- orders beyond the calculated max
    ('1003', 'Nielsen VVS', 'info@nielsenvvs.example', 1000),        -- under it, with a blocked order
    ('1004', 'Larsen Maler', 'larsen@larsenmaler.example', 0);        -- no orders

INSERT INTO debtorentry VALUES
    ('1001', CURRENT_DATE - 60, CURRENT_DATE - 30, 3000),
    ('1002', CURRENT_DATE - 100, CURRENT_DATE - 70, 5800),
    ('1002', CURRENT_DATE - 60, CURRENT_DATE - 60, -5800),
    ('1002', CURRENT_DATE - 5, CURRENT_DATE + 25, 200),
    ('1003', CURRENT_DATE - 400, CURRENT_DATE - 370, 9000),
    ('1003', CURRENT_DATE - 380, CURRENT_DATE - 380, -9000),
    ('1003', CURRENT_DATE - 200, CURRENT_DATE - 170, 1200),
    ('1003', CURRENT_DATE - 160, CURRENT_DATE - 160, -1200);

INSERT INTO salesorder VALUES
    ('5001', '1001', 400, true, false),
    ('5002', '1001', 250, false, false),
    ('5003', '1002', 300, true, false),
    ('5004', '1002', 700, true, false),
    ('5005', '1003', 150, false, true);
