-- Tables and columns that the generated queries read.

CREATE TABLE "DynamicEntityDefinitions" (
    "Id" serial PRIMARY KEY,
    "Key" text NOT NULL,
    "TenantId" int
);

CREATE TABLE "DynamicEntity" (
    "Id" serial PRIMARY KEY,
    "TenantId" int,
    "IsCommon" boolean NOT NULL DEFAULT false,
    "DynamicEntityDefinitionId" int NOT NULL,
    "AppCode" text,
    "Document" jsonb NOT NULL DEFAULT '{}',
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeleterUserId" bigint,
    "DeletionTime" timestamp
);

CREATE TABLE "BpmTenants" (
    "Id" serial PRIMARY KEY,
    "TenancyName" text NOT NULL,
    "Name" text NOT NULL,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeleterUserId" bigint,
    "DeletionTime" timestamp
);

CREATE TABLE "BpmUsers" (
    "Id" bigserial PRIMARY KEY,
    "TenantId" int,
    "UserName" text NOT NULL,
    "Name" text,
    "Surname" text,
    "EmailAddress" text,
    "PhoneNumber" text,
    "ProfilePictureId" uuid,
    "Title" text,
    "IsActive" boolean NOT NULL DEFAULT true,
    "IsEmailConfirmed" boolean NOT NULL DEFAULT false,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeleterUserId" bigint,
    "DeletionTime" timestamp
);

CREATE TABLE "BpmRoles" (
    "Id" serial PRIMARY KEY,
    "TenantId" int,
    "Name" text NOT NULL,
    "DisplayName" text,
    "IsStatic" boolean NOT NULL DEFAULT false,
    "IsDefault" boolean NOT NULL DEFAULT false,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeleterUserId" bigint,
    "DeletionTime" timestamp
);

CREATE TABLE "BpmUserRoles" (
    "Id" bigserial PRIMARY KEY,
    "TenantId" int,
    "UserId" bigint NOT NULL,
    "RoleId" int NOT NULL,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint
);

CREATE TABLE "BpmOrganizationUnits" (
    "Id" bigserial PRIMARY KEY,
    "TenantId" int,
    "ParentId" bigint,
    "Code" text NOT NULL,
    "DisplayName" text NOT NULL,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeleterUserId" bigint,
    "DeletionTime" timestamp
);

CREATE TABLE "BpmUserOrganizationUnits" (
    "Id" bigserial PRIMARY KEY,
    "TenantId" int,
    "UserId" bigint NOT NULL,
    "OrganizationUnitId" bigint NOT NULL,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false
);

CREATE TABLE "BpmOrganizationUnitRoles" (
    "Id" bigserial PRIMARY KEY,
    "TenantId" int,
    "RoleId" int NOT NULL,
    "OrganizationUnitId" bigint NOT NULL,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false
);

CREATE TABLE "WorkflowAppInstance" (
    "Id" serial PRIMARY KEY,
    "TenantId" int,
    "IsCommon" boolean NOT NULL DEFAULT false,
    "AppId" int,
    "AppCode" text NOT NULL,
    "ProcessGuid" uuid,
    "ProcessVersion" int,
    "Document" jsonb NOT NULL DEFAULT '{}',
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeleterUserId" bigint,
    "DeletionTime" timestamp
);

CREATE TABLE "WorkflowProcessInstance" (
    "Id" serial PRIMARY KEY,
    "TenantId" int,
    "AppInstanceId" int NOT NULL,
    "ProcessGuid" uuid,
    "ProcessState" int NOT NULL DEFAULT 0,
    "AppName" text,
    "Version" int
);

CREATE TABLE "WorkflowActivityInstance" (
    "Id" serial PRIMARY KEY,
    "TenantId" int,
    "AppInstanceId" int NOT NULL,
    "ProcessInstanceId" int NOT NULL,
    "AppName" text,
    "ActivityGuid" text,
    "ActivityName" text,
    "ActivityCode" text,
    "ActivityType" int NOT NULL,
    "ActivityState" int NOT NULL DEFAULT 0,
    "WorkItemType" int,
    "AssignedToUserIds" bigint[],
    "AssignedToUserNames" text,
    "NextStepPerformers" text,
    "CreatorUserName" text,
    "OverdueTime" timestamp,
    "OverdueTreatedTime" timestamp,
    "JobTimerType" int,
    "TriggerExpression" text,
    "OverdueDateTime" timestamp,
    "JobTimerTreatedDateTime" timestamp,
    "Description" text,
    "Tags" text,
    "SendbackReason" text,
    "Folder" text,
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false
);

CREATE TABLE "WorkflowTasks" (
    "Id" serial PRIMARY KEY,
    "TenantId" int,
    "IsCommon" boolean NOT NULL DEFAULT false,
    "AppInstanceId" int NOT NULL,
    "ActivityInstanceId" int NOT NULL,
    "AppCode" text,
    "AppName" text,
    "ActivityGuid" text,
    "ActivityName" text,
    "TaskState" int NOT NULL DEFAULT 0,
    "AssignedToUserId" bigint,
    "AssignedToUserName" text,
    "CreatorUserName" text,
    "Document" jsonb NOT NULL DEFAULT '{}',
    "CreationTime" timestamp NOT NULL DEFAULT now(),
    "CreatorUserId" bigint,
    "LastModificationTime" timestamp,
    "LastModifierUserId" bigint,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeleterUserId" bigint,
    "DeletionTime" timestamp
);
