-- Two tenants with their own definitions and documents, the host's, and some workflow rows.
INSERT INTO "BpmTenants" ("Id", "TenancyName", "Name") VALUES
    (1, 'acme', 'Acme'),
    (2, 'globex', 'Globex');

INSERT INTO "BpmUsers" ("Id", "TenantId", "UserName", "Name", "Surname") VALUES
    (1, NULL, 'admin', 'Host', 'Admin'),
    (2, 1, 'ann', 'Ann', 'Ak'),
    (3, 2, 'bob', 'Bob', 'Bay'),
    (4, 1, 'cem', 'Cem', 'Can');

INSERT INTO "DynamicEntityDefinitions" ("Id", "Key", "TenantId") VALUES
    (1, 'customers', NULL),
    (2, 'customers', 1),
    (3, 'orders', 1),
    (4, 'customers', 2),
    (5, 'invoices', 1);

INSERT INTO "DynamicEntity" ("Id", "TenantId", "DynamicEntityDefinitionId", "Document", "CreationTime", "CreatorUserId", "IsDeleted") VALUES
    (1, NULL, 1, '{"name": "Host Co", "city": "Oslo"}', '2026-01-05', 1, false),
    (2, 1, 2, '{"name": "Ann Ltd", "city": "Izmir", "amount": 50}', '2026-01-10', 2, false),
    (3, 1, 2, '{"name": "Bee Inc", "city": "Ankara", "amount": 20, "since": "2025-05-01"}', '2026-02-10', 4, false),
    (4, 1, 2, '{"name": "Cey AS", "city": "Izmir", "amount": 30}', '2026-02-20', 2, false),
    (5, 1, 2, '{"name": "Gone Co", "city": "Izmir", "amount": 1}', '2026-03-01', 2, true),
    (6, 1, 3, '{"customerId": 2, "total": 100}', '2026-03-02', 2, false),
    (7, 1, 3, '{"customerId": 3, "total": 40}', '2026-03-03', 4, false),
    (8, 1, 3, '{"customerId": 2, "total": 7}', '2026-03-04', 2, false),
    (9, 2, 4, '{"name": "Globex Buyer", "city": "Bern"}', '2026-01-15', 3, false),
    (10, NULL, 1, '{"name": "Old Host Co", "city": "Oslo"}', '2026-01-06', 1, true),
    (11, 1, 3, '{"customerId": 3, "total": 999}', '2026-03-05', 4, true),
    (12, 1, 5, '{"customerId": 2, "total": 55}', '2026-03-06', 2, false);

INSERT INTO "WorkflowAppInstance" ("Id", "TenantId", "AppCode", "Document", "CreationTime", "CreatorUserId") VALUES
    (1, 1, 'leave', '{"reason": "holiday", "days": 3, "customerId": 2}', '2026-04-01', 2),
    (2, 1, 'leave', '{"reason": "sick", "days": 1, "customerId": 3}', '2026-04-02', 4),
    (3, 1, 'expense', '{"sum": 10}', '2026-04-03', 4),
    (4, 2, 'leave', '{"reason": "move", "days": 2}', '2026-04-04', 3);

INSERT INTO "WorkflowProcessInstance" ("Id", "TenantId", "AppInstanceId", "ProcessState", "AppName", "Version") VALUES
    (1, 1, 1, 0, 'Leave', 1),
    (2, 1, 2, 1, 'Leave', 1),
    (3, 1, 3, 0, 'Expense', 1),
    (4, 2, 4, 0, 'Leave', 1);

INSERT INTO "WorkflowActivityInstance" ("Id", "TenantId", "AppInstanceId", "ProcessInstanceId", "AppName", "ActivityCode", "ActivityName", "ActivityType", "ActivityState", "AssignedToUserIds") VALUES
    (1, 1, 1, 1, 'Leave', 'start', 'Start', 1, 1, NULL),
    (2, 1, 1, 1, 'Leave', 'approve', 'Approve', 4, 0, '{4}'),
    (3, 1, 2, 2, 'Leave', 'approve', 'Approve', 4, 1, '{4}'),
    (4, 1, 3, 3, 'Expense', 'check', 'Check', 4, 0, '{2}'),
    (5, 2, 4, 4, 'Leave', 'approve', 'Approve', 4, 0, '{3}');

INSERT INTO "WorkflowTasks" ("Id", "TenantId", "AppInstanceId", "ActivityInstanceId", "AppCode", "AppName", "ActivityName", "TaskState", "AssignedToUserId", "Document", "CreatorUserId") VALUES
    (1, 1, 1, 2, 'leave', 'Leave', 'Approve', 0, 4, '{"customerId": 2}', 2),
    (2, 1, 2, 3, 'leave', 'Leave', 'Approve', 1, 4, '{"customerId": 3}', 4),
    (3, 1, 3, 4, 'expense', 'Expense', 'Check', 0, 2, '{}', 4),
    (4, 2, 4, 5, 'leave', 'Leave', 'Approve', 0, 3, '{}', 3);
